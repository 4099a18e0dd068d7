using System;
using System.IO;
using BrateLin.Agent;

namespace BrateLin.Engine
{
    /// <summary>
    /// Single gate for destructive actions (quarantine/kill/delete).
    ///
    /// A confirmed detection may proceed anywhere, except where a Windows system file
    /// must not be quarantined. Heuristic guesses are blocked on protected paths and
    /// on validly-signed files.
    ///
    /// Invariants (kept regardless of evidence):
    ///   - own files are never touched (OwnFileGuard)
    ///   - product runtime dependencies (WebView2/Edge/.NET) are never touched
    /// </summary>
    public static class DestructiveActionGate
    {
        /// <summary>Evaluates whether a destructive action may proceed, with the
        /// detector's evidence level. Returns Block(reason) when the action must be
        /// withheld.</summary>
        public static GateVerdict Evaluate(string path, DestructiveAction action,
                                           ActionEvidence evidence, string malwareName = null)
        {
            // Any exception below is caught by the outer handler, which blocks only heuristic
            // guesses and lets confirmed detections proceed.
            try
            {
                // An empty path has nothing to protect, so it passes for every evidence level.
                if (string.IsNullOrEmpty(path)) return GateVerdict.Allow();
                string full;
                // If the path cannot be normalized, the raw string is checked as given; Under then
                // compares it literally, so relative forms may miss a protected root.
                try { full = Path.GetFullPath(path); } catch { full = path; }

                // Invariant: never touch our own files.
                if (OwnFileGuard.IsOwn(full))
                    return GateVerdict.Block("MisaTro's own file");

                // Invariant: never touch product runtime dependencies.
                if (IsRuntimeDependency(full))
                    return GateVerdict.Block("product runtime dependency (WebView2/Edge/.NET)");

                // Heuristic guess: blocked on protected paths and signed files.
                if (evidence == ActionEvidence.HeuristicGuess)
                {
                    // Killing an unsigned binary that sits in a protected Windows location is
                    // allowed before the protected-path test, which would otherwise block it.
                    if (action == DestructiveAction.Kill && IsForeignBinaryInWindowsDir(full)) return GateVerdict.Allow();
                    // Order matters: a protected path blocks even when the file is signed, and the
                    // reason names the scope that matched.
                    if (IsProtectedPath(full, out string reason)) return GateVerdict.Block("heuristic guess on protected path: " + reason);
                    if (CatalogTrust.IsTrustedSigned(full)) return GateVerdict.Block("heuristic guess on validly-signed file");
                    return GateVerdict.Allow();
                }

                // Confirmed detection: allowed regardless of location, except that
                // Windows system files are not quarantined.
                if (action == DestructiveAction.Quarantine
                    && SystemFileProtectionGate.ShouldSkipQuarantine(full, malwareName, out string windowsSig))
                {
                    // A null signature reason falls back to a generic alert-only message, so a
                    // blocked quarantine always carries a reason.
                    return GateVerdict.Block(windowsSig ?? "Windows system file — alert only, recommend sfc /scannow");
                }
                return GateVerdict.Allow();
            }
            catch (Exception ex)
            {
                // Fail-safe: heuristic guesses are blocked on an unexpected gate error;
                // other evidence levels still proceed.
                return evidence == ActionEvidence.HeuristicGuess
                    ? GateVerdict.Block("gate error (fail-safe block): " + ex.Message)
                    : GateVerdict.Allow();
            }
        }

        /// <summary>Back-compat overload: true = protected ⇒ blocked, false = safe.
        /// Evaluates a Kill with HeuristicGuess evidence.</summary>
        public static bool IsProtectedFromHeuristics(string path, out string reason)
        {
            // Kill plus HeuristicGuess is the strictest combination short of the foreign-binary
            // exception, so true here means even a kill guess is withheld.
            var v = Evaluate(path, DestructiveAction.Kill, ActionEvidence.HeuristicGuess);
            reason = v.Reason;
            return v.Blocked;
        }

        /// <summary>True for a binary in a protected Windows system location that is
        /// not trusted-signed.</summary>
        public static bool IsForeignBinaryInWindowsDir(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                // Only files inside protected system locations qualify; an unsigned file elsewhere
                // returns false.
                if (!SystemFileProtectionGate.IsProtectedSystemFile(path)) return false;
                // A failure in the signature check lands in the catch and yields false, which
                // keeps the Kill exception from applying.
                return !CatalogTrust.IsTrustedSigned(path);
            }
            catch { return false; }
        }

        /// <summary>True if path is in any protected scope (Windows, Program Files, ProgramData\Microsoft).</summary>
        public static bool IsProtectedPath(string path, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(path)) return false;

            // The first matching scope sets the reason, so the system-file check takes precedence
            // over the Program Files labels.
            if (SystemFileProtectionGate.IsProtectedSystemFile(path))
            { reason = "Windows system directory"; return true; }

            if (ProtectionPolicy.IsSystemCritical(path))
            { reason = "Windows/critical system path"; return true; }

            // A folder lookup that throws gives null, and Under treats a null root as no match, so
            // that scope is skipped.
            string pf = SafeFolder(Environment.SpecialFolder.ProgramFiles);
            string pf86 = SafeFolder(Environment.SpecialFolder.ProgramFilesX86);
            string pd = SafeFolder(Environment.SpecialFolder.CommonApplicationData);

            if (Under(path, pf)) { reason = "Program Files"; return true; }
            if (Under(path, pf86)) { reason = "Program Files (x86)"; return true; }
            // Only the Microsoft subfolder of ProgramData is protected; the rest of ProgramData is
            // not.
            if (Under(path, Combine(pd, @"Microsoft"))) { reason = @"ProgramData\Microsoft"; return true; }
            return false;
        }

        // Product runtime dependencies the app itself requires — never touched even
        // on a confirmed match.
        public static bool IsRuntimeDependency(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string pf = SafeFolder(Environment.SpecialFolder.ProgramFiles);
            string pf86 = SafeFolder(Environment.SpecialFolder.ProgramFilesX86);
            // Both 64-bit and x86 Program Files roots are checked because either runtime may be
            // installed under either.
            return Under(path, Combine(pf, @"Microsoft\EdgeWebView")) || Under(path, Combine(pf86, @"Microsoft\EdgeWebView"))
                || Under(path, Combine(pf, @"Microsoft\Edge")) || Under(path, Combine(pf86, @"Microsoft\Edge"))
                || Under(path, Combine(pf, "dotnet")) || Under(path, Combine(pf86, "dotnet"))
                || Under(path, Combine(pf, "Microsoft.NET")) || Under(path, Combine(pf86, "Microsoft.NET"));
        }

        private static string SafeFolder(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch { return null; } }
        private static string Combine(string a, params string[] parts)
        {
            // A null base yields null rather than a relative path, so a missing special folder
            // cannot match everything.
            if (string.IsNullOrEmpty(a)) return null;
            string s = a; foreach (var p in parts) s = Path.Combine(s, p); return s;
        }
        private static bool Under(string path, string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            // The trailing separator is trimmed so that "C:\Program Files\" and "C:\Program Files"
            // match alike.
            root = root.TrimEnd('\\');
            // Requiring the backslash keeps "C:\Program FilesX" from counting as under "C:\Program
            // Files"; the comparison ignores case.
            return path.Equals(root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
