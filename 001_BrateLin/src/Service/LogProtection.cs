using System;
using System.Diagnostics;
using System.IO;

namespace BrateLin.Service
{
    // v3.8.9 LOG 진단 결과: 진단 로그가 0바이트로 남는 원인은 파일 삭제가 아니라
    // 데이터 폴더의 *ACL 손상*(상속 비트 손실, 과거 버전이 남긴 비정상 명시 ACE).
    //
    // HardenAll()이 시작 시 수행하는 작업:
    //   - logs/, telemetry/ 폴더와 상태 파일의 ACL을 상속 기준으로 재설정(/reset) 후 상속 활성
    //   - engine\logs-mirror\ 를 SYSTEM + Administrators 전용으로 잠금
    //   - tier/vdb 정보 파일은 Users 읽기 전용, baseline 파일은 SYSTEM + Administrators 전용
    //   - UI가 쓰는 중요 상태 파일을 잠긴 백업 폴더에 복사
    internal static class LogProtection
    {
        // UI가 쓰는 중요 상태 파일 — 잠긴 백업 폴더에 사본을 둔다.
        private static readonly string[] CriticalStateFiles = { "settings.json", "tier.stamp" };

        public static void HardenAll(string dataDir, Action<string> log)
        {
            // A null log becomes a no-op so the helpers can always call it.
            if (log == null) log = _ => { };
            try
            {
                // 1) logs/ 폴더 — 가장 중요. 이전 install이 잘못된 ACL을 박아
                //    놨으면 이 단계에서 복구된다.
                string logsDir = Path.Combine(dataDir, "logs");
                // Folders that don't exist are skipped inside the helper, so a fresh install
                // passes through untouched.
                RestoreInheritance(logsDir, log);

                // 2) telemetry 폴더 — analysis sample 누적물.
                string telemDir = Path.Combine(dataDir, "telemetry");
                RestoreInheritance(telemDir, log);

                // 3) 히스토리 / 알림 / 이벤트 파일 — Inheritance 복구.
                string[] state = {
                    "quarantine_log.jsonl",
                    "scan_history.jsonl",
                    "scan_detections.jsonl",
                    "remediation_log.jsonl",
                    "ransom-event.json",
                    "vdb-events.log"
                };
                foreach (var f in state)
                {
                    string p = Path.Combine(dataDir, f);
                    // Only existing files are reset. Absent ones are not created.
                    if (File.Exists(p)) RestoreFileInheritance(p, log);
                }

                // 4) 엔진 로그 사본 폴더(engine\logs-mirror\) — CreateDirectory는 폴더가
                //    이미 존재하면 ACL을 건드리지 않으므로 여기서 명시적으로 잠근다.
                string engDir = Path.Combine(dataDir, "engine");
                // CreateDirectory leaves an existing folder's ACL unchanged, which is why LockDir
                // follows.
                Directory.CreateDirectory(engDir);
                string mirrorDir = Path.Combine(engDir, "logs-mirror");
                Directory.CreateDirectory(mirrorDir);
                // The mirror folder is locked to SYSTEM and Administrators. Logger can only keep
                // writing the mirror if it runs under one of those.
                LockDir(mirrorDir, log);

                // 5) 정보 파일은 Users 읽기 전용, baseline 파일은 SYSTEM + Administrators 전용.
                LockFileReadOnlyIfExists(Path.Combine(dataDir, "tier.stamp"), log);
                LockFileReadOnlyIfExists(Path.Combine(dataDir, "vdb-info.json"), log);
                LockFileReadOnlyIfExists(Path.Combine(dataDir, "vdb-version.txt"), log);
                // Baseline files get no Users access at all, unlike the files above them, which
                // Users can read.
                LockFileIfExists(Path.Combine(dataDir, "driver-baseline.txt"), log);
                LockFileIfExists(Path.Combine(dataDir, "persistence-baseline.txt"), log);

                // 6) 중요 상태 파일 백업.
                BackupCriticalState(dataDir, log);
                log("[log-protect] mirror locked; state files hardened; UI-writable files backed up");
            }
            catch (Exception ex) { log("[log-protect] harden failed: " + ex.Message); }
        }

        private static string StateBackupDir(string dataDir)
        {
            return Path.Combine(dataDir, "engine", "state-backup");
        }

        // 중요 상태 파일을 잠긴 백업 폴더로 복사한다. 백업이 이미 같은 크기면 건너뛴다.
        public static void BackupCriticalState(string dataDir, Action<string> log)
        {
            if (log == null) log = _ => { };
            try
            {
                string backupDir = StateBackupDir(dataDir);
                Directory.CreateDirectory(backupDir);
                // The backup folder is locked before anything is copied, so copies inherit
                // SYSTEM/Administrators-only access.
                LockDir(backupDir, log);
                foreach (var name in CriticalStateFiles)
                {
                    try
                    {
                        string src = Path.Combine(dataDir, name);
                        if (!File.Exists(src)) continue;
                        string dst = Path.Combine(backupDir, name);
                        // Equal size alone counts as already backed up, so an edit that keeps the
                        // length is not copied.
                        if (File.Exists(dst) && new FileInfo(dst).Length == new FileInfo(src).Length) continue;
                        // The per-file catch means one failed copy does not stop the other file.
                        File.Copy(src, dst, true);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { log("[log-protect] state backup failed: " + ex.Message); }
        }

        // 원본이 사라진 중요 상태 파일을 백업에서 복원한다.
        public static void RestoreCriticalStateIfMissing(string dataDir, Action<string> log)
        {
            if (log == null) log = _ => { };
            try
            {
                string backupDir = StateBackupDir(dataDir);
                foreach (var name in CriticalStateFiles)
                {
                    try
                    {
                        string dst = Path.Combine(dataDir, name);
                        // Only missing originals are restored. A damaged but present file is left
                        // as it is.
                        if (File.Exists(dst)) continue;
                        string src = Path.Combine(backupDir, name);
                        if (!File.Exists(src)) continue;
                        File.Copy(src, dst, true);
                        log("[log-protect] RESTORED " + name + " from locked backup (was missing — likely encrypted).");
                    }
                    catch { }
                }
            }
            catch { }
        }

        // 중요 상태 파일에 Users(*S-1-5-32-545) 수정 권한을 부여한다.
        public static void EnsureCriticalStateUserWritable(string dataDir, Action<string> log)
        {
            if (log == null) log = _ => { };
            foreach (var name in CriticalStateFiles)
            {
                try
                {
                    string p = Path.Combine(dataDir, name);
                    if (!File.Exists(p)) continue;
                    // /grant adds Modify for Users on top of any existing entries, without
                    // removing other grants.
                    RunIcacls("\"" + p + "\" /grant *S-1-5-32-545:M /C /Q");
                }
                catch (Exception ex) { log("[log-protect] ensure-writable " + name + " failed: " + ex.Message); }
            }
        }

        // 존재하는 파일만: 상속을 끊고 SYSTEM/Administrators Full Control, Users 읽기/실행.
        private static void LockFileReadOnlyIfExists(string path, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                // /inheritance:r drops inherited entries and /grant:r replaces any explicit grants
                // for the named accounts, leaving only these three.
                RunIcacls("\"" + path + "\" /inheritance:r /grant:r SYSTEM:F *S-1-5-32-544:F *S-1-5-32-545:RX /C /Q");
            }
            catch (Exception ex) { log("[log-protect] rx-lock " + path + " failed: " + ex.Message); }
        }

        // 존재하는 파일만: 상속을 끊고 SYSTEM/Administrators 만 Full Control.
        private static void LockFileIfExists(string path, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                RunIcacls("\"" + path + "\" /inheritance:r /grant:r SYSTEM:F *S-1-5-32-544:F /C /Q");
            }
            catch (Exception ex) { log("[log-protect] lock " + path + " failed: " + ex.Message); }
        }

        private static void RestoreInheritance(string dir, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                // /reset → 명시 ACE를 지우고 상속된 기본 ACL로 교체.
                // /inheritance:e → 상속 활성.
                RunIcacls("\"" + dir + "\" /reset /T /C /Q");
                // /reset runs before /inheritance:e, so explicit entries are already gone when
                // inheritance is turned back on. /T applies the reset to every child.
                RunIcacls("\"" + dir + "\" /inheritance:e /C /Q");
            }
            catch (Exception ex) { log("[log-protect] restore dir " + dir + " failed: " + ex.Message); }
        }

        private static void RestoreFileInheritance(string path, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                // Same order as for folders, but without /T, since this is a single file.
                RunIcacls("\"" + path + "\" /reset /C /Q");
                RunIcacls("\"" + path + "\" /inheritance:e /C /Q");
            }
            catch (Exception ex) { log("[log-protect] restore file " + path + " failed: " + ex.Message); }
        }

        // 폴더를 잠근다: 상속을 끊고 SYSTEM + Administrators 만 Full Control,
        // (OI)(CI)로 하위 파일·폴더에 전파.
        private static void LockDir(string dir, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(dir)) return;
                // The folder is created first, so locking a path that doesn't exist yet still
                // works.
                Directory.CreateDirectory(dir);
                // (OI)(CI) with /T spreads the two full-control entries to existing and future
                // children.
                RunIcacls("\"" + dir + "\" /inheritance:r /grant:r SYSTEM:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T /C /Q");
            }
            catch (Exception ex) { log("[log-protect] lock dir " + dir + " failed: " + ex.Message); }
        }

        // 로그 파일 하나를 잠근다. 없으면 빈 파일로 생성한 뒤 잠근다.
        private static void LockFile(string path, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (!File.Exists(path))
                {
                    // A missing file is created empty so icacls has a target. If that fails, the
                    // method returns without logging.
                    try { File.AppendAllText(path, string.Empty); } catch { return; }
                }
                RunIcacls("\"" + path + "\" /inheritance:r /grant:r SYSTEM:F *S-1-5-32-544:F /C /Q");
            }
            catch (Exception ex) { log("[log-protect] lock file " + path + " failed: " + ex.Message); }
        }

        // icacls.exe 를 cmd 를 거치지 않고 직접 실행한다 — cmd 파서가 (OI)(CI) 괄호를
        // 먹지 않도록. 최대 3초 대기.
        //   *S-1-5-32-544 = Administrators
        //   *S-1-5-32-545 = Users
        //   *S-1-5-18     = SYSTEM
        private static void RunIcacls(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo {
                FileName = "icacls.exe",
                Arguments = args,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }))
            {
                // The wait is capped at 3 seconds and the exit code is not checked. A slow icacls
                // keeps running after this returns, and a failed one is not reported.
                if (p != null) p.WaitForExit(3000);
            }
        }
    }
}
