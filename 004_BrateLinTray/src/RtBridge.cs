using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>
    /// Bridge between the tray's HTML pages and the host. The page calls the public methods
    /// (by name, through the view); the hosting window binds the On* callbacks to itself, so a
    /// page asks its own window to hide, resize or close. Quarantine actions on a detection
    /// (restore, delete) and the Activity rows go through the quarantine the tray owns.
    /// </summary>
    public sealed class RtBridge
    {
        private readonly Quarantine _quar;
        private readonly Action _openMainApp;

        // Window callbacks, set by the window that hosts the page.
        public Action OnHide;
        public Action<double, double> OnResizeTo;
        public Action OnCloseAsk;
        public Action OnCloseCanaryPaths;
        public Action OnCloseRansomAlert;
        public Action OnCloseRansomRestore;
        public Action OnCloseUsbScan;
        public Action OnMinimizeUsbScan;
        // Set by the opener: Activity (scoped to a comma-separated id list), the ransomware
        // guard page and the Restoration Centre.
        public Action<string> OnOpenActivity;
        public Action OnOpenRansomGuardPage;
        public Action OnOpenRansomRestore;

        /// <summary>Comma-separated quarantine ids the Activity page is scoped to; null shows
        /// every entry.</summary>
        public string BatchIds { get; set; }

        public RtBridge(Quarantine quar, Action openMainApp)
        {
            _quar = quar;
            _openMainApp = openMainApp;
        }

        // ---- page → window ----
        public void Hide() { OnHide?.Invoke(); }
        public void ResizeTo(double w, double h) { OnResizeTo?.Invoke(w, h); }
        public void CloseAsk() { OnCloseAsk?.Invoke(); }
        public void CloseCanaryPaths() { OnCloseCanaryPaths?.Invoke(); }
        public void CloseRansomAlert() { OnCloseRansomAlert?.Invoke(); }
        public void CloseRansomRestore() { OnCloseRansomRestore?.Invoke(); }
        public void CloseUsbScan() { OnCloseUsbScan?.Invoke(); }
        public void MinimizeUsbScan() { OnMinimizeUsbScan?.Invoke(); }

        // ---- page → tray ----
        public void OpenMainApp() { _openMainApp?.Invoke(); }

        public void OpenActivity(string ids) { OnOpenActivity?.Invoke(ids); }
        public void OpenRansomGuardPage() { OnOpenRansomGuardPage?.Invoke(); }
        public void OpenRansomRestore() { OnOpenRansomRestore?.Invoke(); }

        // ---- quarantine actions on one detection, by its quarantine id ----

        /// <summary>Puts the file back where it was; the restore adds it to the exclusions so it
        /// is not quarantined again.</summary>
        public string Restore(string id)
        {
            QuarantineItem item = Find(id);
            if (item == null) return Result(false, "not found");
            string error;
            bool ok = _quar.Restore(item, BrateLinSettings.Load(), out error);
            return Result(ok, error);
        }

        /// <summary>Deletes the quarantined copy for good.</summary>
        public string Delete(string id)
        {
            QuarantineItem item = Find(id);
            if (item == null) return Result(false, "not found");
            string error;
            bool ok = _quar.Delete(item, out error);
            return Result(ok, error);
        }

        /// <summary>Activity rows as a JSON array, scoped to <see cref="BatchIds"/> when set.</summary>
        public string GetActivity()
        {
            HashSet<string> scope = null;
            string ids = BatchIds;
            if (ids != null)
                scope = new HashSet<string>(ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                                            StringComparer.OrdinalIgnoreCase);
            var rows = new List<Dictionary<string, object>>();
            try
            {
                foreach (QuarantineItem it in _quar.GetItems())
                {
                    if (scope != null && (it.Id == null || !scope.Contains(it.Id))) continue;
                    rows.Add(new Dictionary<string, object>
                    {
                        { "id", it.Id }, { "time", it.Time }, { "malware", it.Malware },
                        { "category", it.Category }, { "file", it.FileName }, { "path", it.OriginalPath },
                        { "status", it.Status }, { "src", it.Source }
                    });
                }
            }
            catch { }
            return new JavaScriptSerializer().Serialize(rows);
        }

        private QuarantineItem Find(string id)
        {
            if (string.IsNullOrEmpty(id) || _quar == null) return null;
            try
            {
                foreach (QuarantineItem it in _quar.GetItems())
                    if (string.Equals(it.Id, id, StringComparison.OrdinalIgnoreCase)) return it;
            }
            catch { }
            return null;
        }

        private static string Result(bool ok, string error)
        {
            var r = new Dictionary<string, object> { { "ok", ok } };
            if (!ok) r["error"] = error ?? "";
            return new JavaScriptSerializer().Serialize(r);
        }
    }
}
