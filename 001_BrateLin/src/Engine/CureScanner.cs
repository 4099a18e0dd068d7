using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BrateLin.Engine
{
    /// <summary>
    /// In-place cure of an infected file through the cure helper shipped beside the engine
    /// (TQCure32.exe with curescanner.dll; the main window's cure tool drives the same helper).
    /// The helper answers one line "TQCURE|...|verdict|name". A cure counts only when the helper
    /// reports the file cured and a rescan of it comes back clean; otherwise the original is put
    /// back from a backup taken first, so a failed cure never leaves a damaged or missing file.
    /// </summary>
    public static class CureScanner
    {
        private const int HelperTimeoutMs = 30000;

        public static bool TryCure(string path, string malwareName, string source)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                if (!File.Exists(path)) return false;
                string exe = HelperPath();
                if (exe == null) { Log(source, "cure SKIP (cure engine not installed) " + path + " -> " + malwareName); return false; }
                string backup = Backup(path);
                string verdict = Verdict(Run(exe, "cure", path));
                bool ok = File.Exists(path) && (verdict == "cured" || verdict == "clean")
                       && Verdict(Run(exe, "scan", path)) == "clean";
                if (!ok && backup != null)
                {
                    // The original goes back so the file the system needs is still there.
                    try { File.Copy(backup, path, true); } catch (Exception ex) { Log(source, "cure RESTORE failed " + path + " " + ex.Message); }
                }
                if (backup != null) { try { File.Delete(backup); } catch { } }
                Log(source, "cure " + path + " -> " + (ok ? "repaired" : "failed") + " (cure=" + verdict + ") " + malwareName);
                return ok;
            }
            catch (Exception ex)
            {
                Log(source, "cure ERROR " + path + " " + ex.Message);
                return false;
            }
        }

        // The helper must be installed complete in the engine's folder.
        private static string HelperPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            string exe = Path.Combine(dir, "TQCure32.exe");
            return File.Exists(exe) && File.Exists(Path.Combine(dir, "curescanner.dll")) ? exe : null;
        }

        private static string Backup(string file)
        {
            try
            {
                string dir = Path.Combine(BrateLinSettings.DataDir, "cure-backup");
                Directory.CreateDirectory(dir);
                string backup = Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(file));
                File.Copy(file, backup, true);
                return backup;
            }
            catch { return null; }
        }

        // Trimmed stdout of the helper, or null on a start failure or timeout.
        private static string Run(string exe, string verb, string file)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, verb + " \"" + file.Replace("\"", "") + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                using (var proc = Process.Start(psi))
                {
                    if (proc == null) return null;
                    var stdout = proc.StandardOutput.ReadToEndAsync();
                    var stderr = proc.StandardError.ReadToEndAsync();
                    if (!proc.WaitForExit(HelperTimeoutMs)) { try { proc.Kill(); } catch { } return null; }
                    try { stderr.Wait(1000); } catch { }
                    return (stdout.Result ?? "").Trim();
                }
            }
            catch { return null; }
        }

        private static string Verdict(string output)
        {
            if (string.IsNullOrEmpty(output)) return "error";
            // The verdict line may follow other output; the last TQCURE line counts.
            string[] lines = output.Replace("\r", "").Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string[] parts = lines[i].Trim().Split('|');
                if (parts.Length >= 3 && parts[0] == "TQCURE") return parts[2];
            }
            return "error";
        }

        // Same log as the main window's cure tool, tagged with the guard that asked.
        private static void Log(string source, string msg)
        {
            try
            {
                string dir = Path.Combine(BrateLinSettings.DataDir, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "cure-scan.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + (source ?? "cure") + "] " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
