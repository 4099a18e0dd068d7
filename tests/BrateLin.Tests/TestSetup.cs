using System;
using System.Collections.Generic;
using System.IO;
using BrateLin.Engine;
using Xunit;

// Many tests read and write the product's one data folder (settings.json, quarantine, logs), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // net48 has no ModuleInitializerAttribute; the compiler takes this one.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace BrateLin.Tests
{
    // The run leaves the data folder holding what it held before: what the service cores that the
    // tests start create there (state files, logs, caches) is removed when the test domain unloads.
    internal static class DataFolderSweep
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            string data = BrateLinSettings.DataDir;
            bool existed = Directory.Exists(data);
            var before = new HashSet<string>(existed ? Directory.GetFileSystemEntries(data, "*", SearchOption.AllDirectories) : new string[0]);
            AppDomain.CurrentDomain.DomainUnload += delegate
            {
                if (!existed) { try { Directory.Delete(data, true); } catch { } return; }
                foreach (string p in Directory.GetFileSystemEntries(data, "*", SearchOption.AllDirectories))
                    if (!before.Contains(p)) { try { if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p); } catch { } }
            };
        }
    }
}
