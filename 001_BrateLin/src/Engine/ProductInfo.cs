namespace BrateLin.Engine
{
  /// <summary>
  /// Single source of truth for the product's branding, data folder and
  /// edition. Kept as a leaf class with only static constants — no
  /// dependencies, no static constructor. Safe to read at any time from any
  /// thread.
  /// </summary>
  public static class ProductInfo
  {
    /// <summary>
    /// Public-facing product name.
    /// </summary>
    public const string Name = "Endpoint Agent";

    /// <summary>
    /// Name of the folder under ProgramData that holds the product's data.
    /// </summary>
    public const string DataFolder = "EAgent";

    /// <summary>
    /// True for the business edition.
    /// </summary>
    public const bool IsBusiness = true;

    /// <summary>
    /// The edition value, derived from <see cref="IsBusiness"/>:
    /// "edr" for the business edition, "home" otherwise.
    /// </summary>
    public const string EditionId = IsBusiness ? "edr" : "home";

    public const string TrayRunValue = "EndpointAgent-Tray";

    public const string BootScanRunValue = "EndpointAgent-BootScan";

    public const string LocalAppDataBrand = "EndpointAgent";

    // Download/onboarding hosts this product trusts as its own. Trust the
    // service host only, never a bare shared apex domain.
    public static readonly string[] BrandAllowDomains = new[]
    {
      "downloads.example",          // current download/website host
      "legacy-downloads.example",   // pre-rebrand download host
      "website.example",            // current website / staging
      "onboarding.example",         // forced-install onboarding origin
    };
  }
}
