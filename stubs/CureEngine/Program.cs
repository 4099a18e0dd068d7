// STAND-IN: the cure engine helpers that ship beside the product's programs, TQCure32.exe (with
// its curescanner.dll) and CureCheck.exe; the real engine disinfects file infectors. Not part of
// the product. This one program is built as TQCure32.exe and copied as CureCheck.exe, and its
// curescanner.dll is an empty placeholder. Its verdicts come from the file itself, scanned with
// the engine's TQScanEngine and the signature database; it disinfects nothing, so "cure" leaves
// an infected file as it is and reports it still infected.
//   TQCure32.exe scan|cure <file>             TQCURE|<verb>|clean|  or  TQCURE|<verb>|infected|<name>
//                                             (TQCURE|<verb>|error| when the file cannot be scanned)
//   CureCheck.exe --stream <file|folder>...   SFIND|<n>|<verdict>|<name>|<path> for each infected file (verdict
//                                             "expiro" for that family, which the Expiro repair asks for, else "infected"),
//                                             SPROG|<scanned> every 50 files, then SDONE|<scanned>|<found>
// Exit code: 0 nothing found, 1 infected, 2 a usage or engine error.
using System;
using System.Collections.Generic;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Stubs
{
    static class CureEngine
    {
        static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "--stream") return Stream(args);
            if (args.Length != 2 || (args[0] != "scan" && args[0] != "cure"))
            {
                Console.Error.WriteLine("usage: TQCure32.exe scan|cure <file> | CureCheck.exe --stream <file|folder>...");
                return 2;
            }
            ScanResult r = new TQScanEngine(null).ScanFile(args[1]);
            string verdict = r.Verdict == ScanVerdict.Clean ? "clean" : r.Verdict == ScanVerdict.Infected ? "infected" : "error";
            if (verdict == "error") Console.Error.WriteLine(r.RawJson);
            Console.WriteLine("TQCURE|" + args[0] + "|" + verdict + "|" + (r.MalwareName ?? ""));
            return verdict == "clean" ? 0 : verdict == "infected" ? 1 : 2;
        }

        static int Stream(string[] args)
        {
            var engine = new TQScanEngine(null);
            int scanned = 0, found = 0;
            if (engine.SignatureCount == 0)
            {
                Console.Error.WriteLine(engine.LastError);
                Console.WriteLine("SDONE|0|0");
                return 2;
            }
            var pending = new Stack<string>();
            for (int i = args.Length - 1; i >= 1; i--) pending.Push(args[i]);
            while (pending.Count > 0)
            {
                string p = pending.Pop();
                if (Directory.Exists(p))
                {
                    try
                    {
                        foreach (string f in Directory.GetFiles(p)) pending.Push(f);
                        // Linked folders are not followed, so a link loop cannot scan forever.
                        foreach (string d in Directory.GetDirectories(p))
                            if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) pending.Push(d);
                    }
                    catch (Exception ex) { Console.Error.WriteLine(p + ": " + ex.Message); }
                    continue;
                }
                if (!File.Exists(p)) continue;
                ScanResult r = engine.ScanFile(p);
                scanned++;
                if (r.Verdict == ScanVerdict.Infected)
                    Console.WriteLine("SFIND|" + (++found) + "|" + (r.MalwareName.IndexOf("expiro", StringComparison.OrdinalIgnoreCase) >= 0 ? "expiro" : "infected")
                                      + "|" + r.MalwareName + "|" + p);
                else if (r.Verdict != ScanVerdict.Clean) Console.Error.WriteLine(r.RawJson);
                if (scanned % 50 == 0) Console.WriteLine("SPROG|" + scanned);
            }
            Console.WriteLine("SDONE|" + scanned + "|" + found);
            return found > 0 ? 1 : 0;
        }
    }
}
