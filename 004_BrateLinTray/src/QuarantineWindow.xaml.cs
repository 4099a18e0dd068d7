/*
 * Lists the files held in the quarantine folder under the data directory and lets the user restore
 * or permanently delete the rows selected in the grid. Each action checks for a selection, asks
 * for confirmation and runs the engine call once per item while counting successes. It then
 * reloads the grid before writing a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    public partial class QuarantineWindow : Window
    {
        private readonly Quarantine _quarantine;

        public QuarantineWindow()
        {
            InitializeComponent();

            string quarDir = System.IO.Path.Combine(BrateLinSettings.DataDir, "quarantine");
            // The folder is fixed at construction, and every later list, restore and delete goes
            // through this one instance.
            _quarantine = new Quarantine(quarDir);

            Refresh();
        }

        private void Refresh()
        {
            // The list is re-read on each call, so the grid reflects the folder after any action;
            // this also blanks the status line.
            List<QuarantineItem> items = _quarantine.GetItems();
            Grid.ItemsSource = items;
            CountText.Text = items.Count == 0
                ? "Quarantine is empty."
                : string.Format("{0} file(s) in quarantine.", items.Count);
            StatusText.Text = "";
        }

        private List<QuarantineItem> Selected()
        {
            // Several rows can be selected, and the cast relies on every row being a
            // QuarantineItem as bound in Refresh.
            return Grid.SelectedItems.Cast<QuarantineItem>().ToList();
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            List<QuarantineItem> items = Selected();
            if (items.Count == 0)
            {
                StatusText.Text = "Select at least one item.";
                return;
            }

            // Warn that these were flagged as threats.
            string warn =
                string.Format("Restore {0} file(s) back to their original location?\n\n", items.Count) +
                "WARNING: these were detected as threats. Restore only files you are sure are safe.\n" +
                "Restored files are added to an exclusion list so they are not quarantined again.";

            // Any answer but Yes, including closing the box, cancels with nothing changed.
            if (MessageBox.Show(warn, App.ProdName() + " - Confirm restore",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The restore goes through the loaded settings, which hold the
            // exclusion list the scanner reads.
            BrateLinSettings settings = BrateLinSettings.Load();
            // A failure does not stop the loop, and only the last error message is kept. Example:
            // three items where the second fails give "Restored 2. Error: " followed by that
            // item's message.
            int ok = 0;
            string lastError = null;

            foreach (QuarantineItem item in items)
            {
                string error;
                if (_quarantine.Restore(item, settings, out error))
                {
                    ok++;
                }
                else
                {
                    lastError = error;
                }
            }

            // Refresh must come before the status text is set, because it clears StatusText.
            Refresh();
            StatusText.Text = lastError == null
                ? string.Format("Restored {0} file(s).", ok)
                : string.Format("Restored {0}. Error: {1}", ok, lastError);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            List<QuarantineItem> items = Selected();
            if (items.Count == 0)
            {
                StatusText.Text = "Select at least one item.";
                return;
            }
            if (MessageBox.Show(string.Format("Permanently delete {0} quarantined file(s)? This cannot be undone.", items.Count),
                App.ProdName() + " - Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            int ok = 0;
            string lastError = null;
            // This is the same per-item loop as restore: deletion continues past failures and
            // reports the success count with the last error only.
            foreach (QuarantineItem item in items)
            {
                string error;
                if (_quarantine.Delete(item, out error))
                {
                    ok++;
                }
                else
                {
                    lastError = error;
                }
            }
            Refresh();
            StatusText.Text = lastError == null
                ? string.Format("Deleted {0} file(s).", ok)
                : string.Format("Deleted {0}. Error: {1}", ok, lastError);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) { Refresh(); }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
