using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BrateLin.Service
{
    public static class VaultLocationResolver
    {
        /// <summary>
        /// Holds the last chosen location, kept under dataDir so it is found again on the next
        /// start.
        /// </summary>
        private const string BaseStampFile = "vault-base.txt";
        private static string _machineId;

        // ---- raw P/Invoke for the drive-bus check ----
        private const uint FILE_SHARE_RW = 3, OPEN_EXISTING = 3;
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private static readonly IntPtr INVALID = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr h, uint code, IntPtr inBuf, uint inSz, byte[] outBuf, uint outSz, out uint ret, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_PROPERTY_QUERY { public int PropertyId, QueryType; public byte AdditionalParameters; }

        /// <summary>
        /// Name of the vault folder created under a chosen or auto-picked drive.
        /// </summary>
        private static string Brand()
        {
            try { return "EAgent"; } catch { return "EAgent"; }
        }

        // -------------------------------------------------------------------
        // PUBLIC: returns the vault's PARENT folder for this machine.
        //
        // Resolution:
        //   1) a user-CHOSEN location (manualLocation) wins if writable;
        //   2) the last persisted location, if it's on a non-system drive and still writable;
        //   3) else AUTO-PICK the fixed non-system drive with the most free space;
        //   4) else the data dir itself.
        // Then: namespace under <Base>\<MachineId>, move any un-namespaced vault into the
        // new path, and persist the location for next time.
        // -------------------------------------------------------------------
        public static string ResolveStoreParent(string dataDir, string manualLocation, Action<string> log)
        {
            // Replaced with a no-op so the rest can call log without null checks.
            if (log == null) log = _ => { };
            try
            {
                var basePath = ResolveBaseParent(dataDir, manualLocation, log);
                return NamespaceAndMigrate(dataDir, basePath, log);
            }
            catch (Exception ex)
            {
                // Whatever fails, the caller still gets a machine-namespaced path under dataDir.
                log("[vault-loc] resolve error: " + ex.Message + " — vault stays on " + dataDir);
                return Path.Combine(dataDir, MachineId());
            }
        }

        // The chosen/persisted/auto-picked BASE (not yet namespaced per machine).
        private static string ResolveBaseParent(string dataDir, string manualLocation, Action<string> log)
        {
            // 1) explicit user choice
            if (!string.IsNullOrWhiteSpace(manualLocation))
            {
                var chosen = BuildParent(manualLocation);
                if (EnsureUsable(chosen)) return chosen;
                log("[vault-loc] chosen location '" + manualLocation + "' isn't writable now — using the last good location");
            }

            // 2) survivorship: last base if still a good destination
            var persisted = StripMachineSeg(ReadPersistedBase(dataDir));
            // A persisted path on the system drive is ignored so the auto-pick gets another chance
            // at a second drive.
            if (!string.IsNullOrEmpty(persisted) && !IsOnSystemDrive(persisted) && EnsureUsable(persisted))
                return persisted;

            // 3) auto-pick the largest eligible second drive
            var picked = AutoPickParent(dataDir, log);
            return picked;
        }

        // Always key the ROOT to this machine: <Base>\<MachineId>, so one shared root holds several
        // PCs' vaults with no collision. Then move any prior un-namespaced vault so nothing already
        // stored is orphaned.
        private static string NamespaceAndMigrate(string dataDir, string baseParent, Action<string> log)
        {
            // Every base gets a per-machine subfolder, including the dataDir fallback.
            var chosenParent = Path.Combine(baseParent, MachineId());

            try
            {
                var oldParent = Path.Combine(baseParent, "vault");
                // Moves only when the un-namespaced vault exists and this machine's vault does
                // not, so an existing namespaced vault is never overwritten.
                if (Directory.Exists(oldParent) && !Directory.Exists(Path.Combine(chosenParent, "vault")))
                {
                    log("[vault-loc] namespacing this machine's vault under " + MachineId() + " (was un-namespaced)");
                    var moveResult = MoveVault(baseParent, chosenParent, log);
                    // Keep using the un-namespaced vault until it can be moved.
                    if (moveResult != "moved") return baseParent;
                }
            }
            catch (Exception ex) { log("[vault-loc] namespace-migrate error: " + ex.Message); }

            // Result ignored: the path is returned even when it cannot be created or written.
            EnsureUsable(chosenParent);

            // Persist only a location that is not on the system drive.
            if (!IsOnSystemDrive(chosenParent)) PersistBase(dataDir, chosenParent);
            return chosenParent;
        }

        // -------------------------------------------------------------------
        // HUMAN-READABLE, per-PC NAMESPACE.
        //
        // A sanitized machine name (falling back to "PC") joined with a SHORT, DETERMINISTIC
        // 24-bit fingerprint (6 hex chars) — distinct per PC even with identical hostnames, yet
        // stable across reboots. One machine's vault lives in its OWN sub-folder under the Base
        // (<Base>\<MachineId>\vault), so several PCs can share one Base.
        public static string MachineId()
        {
            // Cached for the process lifetime; every later call returns the same value.
            if (_machineId != null) return _machineId;
            var name = "PC";
            try { name = Environment.MachineName; } catch { }
            name = SanitizeSeg(name);
            if (name.Length == 0) name = "PC";
            // Name capped at 40 chars; the id is then at most 47 chars: name, dash, six hex
            // digits.
            if (name.Length > 40) name = name.Substring(0, 40);

            // Hardware fingerprint with a hostname fallback.
            string fp = null;
            try { fp = BrateLin.Engine.LicenseManager.MachineFingerprint(); } catch { }
            if (string.IsNullOrEmpty(fp)) fp = name;
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(fp)), 0, 3).Replace("-", "").ToLowerInvariant();
            _machineId = name + "-" + hash;
            return _machineId;
        }

        private static string SanitizeSeg(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-');
            // Disallowed chars become dashes, and leading and trailing dashes are removed.
            // Example: "my pc!" becomes "my-pc".
            return sb.ToString().Trim('-');
        }

        // Strip a trailing machine-namespace segment ("…\PC-9c5e05") to recover the raw Base.
        private static string StripMachineSeg(string p)
        {
            try
            {
                if (string.IsNullOrEmpty(p)) return p;
                // The persisted value already ends in the machine id; stripping it keeps the id
                // from being appended twice.
                var leaf = Path.GetFileName(p.TrimEnd('\\'));
                if (string.Equals(leaf, MachineId(), StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(p.TrimEnd('\\'));
            }
            catch { }
            return p;
        }

        // The vault folder below this machine's resolved store parent.
        public static string ResolveVaultDir(string dataDir, string manualLocation, Action<string> log)
        {
            return Path.Combine(ResolveStoreParent(dataDir, manualLocation, log), "vault");
        }

        // Build the bare BASE (raw user folder + Brand unless the user gave the Brand folder itself).
        // Machine-namespacing is applied later, in NamespaceAndMigrate / CurrentStoreParent.
        private static string BuildParent(string baseDir)
        {
            // Surrounding quotes are removed so a pasted path like "D:\Backups" still works.
            baseDir = (baseDir ?? "").Trim().Trim('"');
            try
            {
                var leaf = Path.GetFileName(baseDir.TrimEnd('\\'));
                // A user who picked the Brand folder itself does not get Brand\Brand.
                if (string.Equals(leaf, Brand(), StringComparison.OrdinalIgnoreCase)) return baseDir;
            }
            catch { }
            return Path.Combine(baseDir, Brand());
        }

        // Create the folder and prove write access.
        private static bool EnsureUsable(string parent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(parent)) return false;
                Directory.CreateDirectory(parent);
                // Creating the folder is not enough: a real file write proves access, such as on a
                // read-only share.
                var probe = Path.Combine(parent, ".tqvault-probe.tmp");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // Pick the fixed, ready drive with the most free space that is NOT the system drive.
        private static string AutoPickParent(string dataDir, Action<string> log)
        {
            try
            {
                string sysRoot = null;
                try { sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); } catch { }

                DriveInfo best = null;
                // Floor of 100 MB; a drive must have strictly more free space to qualify.
                long bestFree = 100L * 1024 * 1024; // need at least some room
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        var root = d.RootDirectory.FullName;
                        // A missing system root skips this check, so every fixed drive is
                        // eligible.
                        if (!string.IsNullOrEmpty(sysRoot) && string.Equals(root, sysRoot, StringComparison.OrdinalIgnoreCase)) continue;
                        var free = d.AvailableFreeSpace;
                        if (free > bestFree) { bestFree = free; best = d; }
                    }
                    catch { }
                }

                if (best != null)
                {
                    var cand = Path.Combine(best.RootDirectory.FullName, Brand());
                    if (EnsureUsable(cand))
                    {
                        log("[vault-loc] auto-selected " + cand + "\\vault (" + Human(bestFree) + " free on the largest non-system drive) — survives a C: format");
                        return cand;
                    }
                }
            }
            catch (Exception ex) { log("[vault-loc] auto-pick error: " + ex.Message); }

            log("[vault-loc] no eligible second drive — vault stays on the system drive (" + dataDir + ")");
            // Returns dataDir itself, not a Brand folder under it.
            return dataDir;
        }

        private static bool IsOnSystemDrive(string path)
        {
            try
            {
                string root = Path.GetPathRoot(path);
                string sys = null;
                try { sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); } catch { }
                // False when either root is unknown, so an unresolvable path counts as a
                // non-system drive.
                return !string.IsNullOrEmpty(root) && !string.IsNullOrEmpty(sys) &&
                       string.Equals(root, sys, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string ReadPersistedBase(string dataDir)
        {
            try
            {
                var f = Path.Combine(dataDir, BaseStampFile);
                if (File.Exists(f))
                {
                    var p = File.ReadAllText(f).Trim();
                    if (p.Length > 0) return p;
                }
            }
            catch { }
            return null;
        }

        private static void PersistBase(string dataDir, string parent)
        {
            try { File.WriteAllText(Path.Combine(dataDir, BaseStampFile), parent ?? ""); }
            catch { }
        }

        // The current machine-namespaced parent (where the vault actually lives right now).
        public static string CurrentStoreParent(string dataDir)
        {
            var p = ReadPersistedBase(dataDir);
            var raw = string.IsNullOrEmpty(p) ? dataDir : p;
            // Adds the machine id unless the stored path already ends in it.
            try { if (string.Equals(Path.GetFileName(raw.TrimEnd('\\')), MachineId(), StringComparison.OrdinalIgnoreCase)) return raw; } catch { }
            return Path.Combine(raw, MachineId());
        }

        // True when the volume behind driveRoot sits on a USB bus.
        private static bool IsUsbBus(string driveRoot)
        {
            IntPtr h = INVALID;
            try
            {
                var drive = (driveRoot ?? "").TrimEnd('\\');
                if (drive.Length < 2) return false;
                // Access 0 opens the volume for queries without read or write rights.
                h = CreateFileW("\\\\.\\" + drive, 0, FILE_SHARE_RW, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (h == INVALID) return false;
                var query = new STORAGE_PROPERTY_QUERY { PropertyId = 0, QueryType = 0 };
                int size = Marshal.SizeOf(typeof(STORAGE_PROPERTY_QUERY));
                IntPtr inBuf = Marshal.AllocHGlobal(size);
                var outBuf = new byte[512];
                try
                {
                    Marshal.StructureToPtr(query, inBuf, false);
                    uint ret;
                    if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, inBuf, (uint)size, outBuf, (uint)outBuf.Length, out ret, IntPtr.Zero)) return false;
                    // Fewer than 32 bytes returned means offset 28 is not filled in.
                    if (ret < 32) return false;
                    // Device descriptor: bus type at offset 28, 7 = USB.
                    return BitConverter.ToInt32(outBuf, 28) == 7;
                }
                finally { Marshal.FreeHGlobal(inBuf); }
            }
            catch { return false; }
            finally
            {
                if (h != INVALID) { try { CloseHandle(h); } catch { } }
            }
        }

        // Move <oldParent>\vault to <newParent>\vault: a rename on the same volume, otherwise a
        // verified copy followed by deleting the source. Returns a short status string.
        public static string MoveVault(string oldParent, string newParent, Action<string> log)
        {
            if (log == null) log = _ => { };
            try
            {
                var src = Path.Combine(oldParent ?? "", "vault");
                var dst = Path.Combine(newParent ?? "", "vault");
                // Path text is compared ignoring case, so the same folder in another case is not
                // moved.
                if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase)) return "same";
                Directory.CreateDirectory(newParent);
                if (!Directory.Exists(src)) return "nothing-to-move";
                // Refuses to merge into a non-empty target; an empty one is replaced.
                if (Directory.Exists(dst) && Directory.GetFileSystemEntries(dst).Length != 0) return "target-not-empty";

                var srcRoot = Path.GetPathRoot(Path.GetFullPath(src));
                var dstRoot = Path.GetPathRoot(Path.GetFullPath(dst));
                if (string.Equals(srcRoot, dstRoot, StringComparison.OrdinalIgnoreCase))
                {
                    if (Directory.Exists(dst)) Directory.Delete(dst, true);
                    Directory.Move(src, dst);
                    log("[vault-loc] moved vault " + src + " -> " + dst + " (same volume)");
                }
                else
                {
                    CopyTree(src, dst);
                    // A copy counts as complete on equal file count and total size only; contents
                    // are not compared.
                    if (!TreeCopyComplete(src, dst))
                        throw new IOException("vault copy incomplete — aborting move, source kept");
                    // The source is deleted only after the check passes; a failed copy can leave a
                    // partial tree at dst.
                    Directory.Delete(src, true);
                    log("[vault-loc] moved vault " + src + " -> " + dst + " (cross-volume copy)");
                }
                return "moved";
            }
            catch (Exception ex)
            {
                log("[vault-loc] move failed: " + ex.Message);
                return "error:" + ex.Message;
            }
        }

        private static void CopyTree(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(src, dst));
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(f, f.Replace(src, dst), true);
        }

        // Same file count and same total size on both sides.
        private static bool TreeCopyComplete(string src, string dst)
        {
            try
            {
                var srcFiles = Directory.GetFiles(src, "*", SearchOption.AllDirectories);
                var dstFiles = Directory.GetFiles(dst, "*", SearchOption.AllDirectories);
                if (srcFiles.Length != dstFiles.Length) return false;
                long srcBytes = 0, dstBytes = 0;
                foreach (var f in srcFiles) srcBytes += new FileInfo(f).Length;
                foreach (var f in dstFiles) dstBytes += new FileInfo(f).Length;
                return srcBytes == dstBytes;
            }
            catch { return false; }
        }

        private static string Human(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double size = bytes;
            var units = new[] { "KB", "MB", "GB", "TB" };
            int u = -1;
            // Divides at least once, so values from 1024 up start at KB. Example: 1536 gives "1.5
            // KB".
            do { size /= 1024; u++; } while (size >= 1024 && u < units.Length - 1);
            // Values of 100 or more drop the decimal, as in "250 GB".
            return size.ToString(size >= 100 ? "0" : "0.0") + " " + units[u];
        }
    }
}
