using Xunit;

// Many tests read and write the product's one data folder (settings.json, quarantine, logs), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
