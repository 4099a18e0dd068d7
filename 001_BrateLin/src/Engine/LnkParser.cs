using System;
using System.Collections.Generic;
using System.Text;

namespace BrateLin.Engine
{
    // What a shell link (.lnk) file says: where it points and what it passes.
    public sealed class LnkInfo
    {
        /// <summary>False when the bytes are not a shell link or are cut short; the other
        /// fields then hold whatever was read before the fault.</summary>
        public bool ParseOk;
        /// <summary>The target's file attributes as recorded when the link was made.</summary>
        public uint TargetAttributes;
        /// <summary>1 normal, 3 maximized, 7 minimized without focus.</summary>
        public int ShowCommand;
        /// <summary>The target from the link info (local or network path), else from the
        /// item-ID list; null when the link records neither.</summary>
        public string TargetPath;
        public string RelativePath;
        public string Arguments;
        public string IconLocation;
        /// <summary>The target as written with environment variables (%windir%\...), if the
        /// link carries one.</summary>
        public string EnvironmentTarget;

        /// <summary>The command the link runs: the target (quoted when it holds a space) and
        /// its arguments; null when the link names no target at all.</summary>
        public string EffectiveCommand()
        {
            string target = !string.IsNullOrEmpty(TargetPath) ? TargetPath
                          : !string.IsNullOrEmpty(EnvironmentTarget) ? EnvironmentTarget
                          : RelativePath;
            if (string.IsNullOrEmpty(target)) return string.IsNullOrEmpty(Arguments) ? null : Arguments;
            string cmd = target.IndexOf(' ') >= 0 && !target.StartsWith("\"", StringComparison.Ordinal) ? "\"" + target + "\"" : target;
            return string.IsNullOrEmpty(Arguments) ? cmd : cmd + " " + Arguments;
        }
    }

    /// <summary>
    /// Reads the binary shell-link format (MS-SHLLINK): header, item-ID list, link info,
    /// the string data and the environment-variable extra block. Never throws.
    /// </summary>
    public static class LnkParser
    {
        private const uint HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
                           HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
        private const uint EnvironmentBlockSig = 0xA0000001;

        private static readonly byte[] LinkClsid =
        {
            0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46,
        };

        public static LnkInfo Parse(byte[] b)
        {
            var info = new LnkInfo();
            try
            {
                if (b == null || b.Length < 76 || U32(b, 0) != 0x4C) return info;
                for (int i = 0; i < 16; i++) if (b[4 + i] != LinkClsid[i]) return info;
                uint flags = U32(b, 20);
                info.TargetAttributes = U32(b, 24);
                info.ShowCommand = (int)U32(b, 60);
                int pos = 76;

                string idListPath = null;
                if ((flags & HasLinkTargetIdList) != 0)
                {
                    int size = U16(b, pos);
                    idListPath = IdListPath(b, pos + 2, size);
                    pos += 2 + size;
                }
                if ((flags & HasLinkInfo) != 0)
                {
                    int size = (int)U32(b, pos);
                    if (size < 4 || pos + size > b.Length) return info;
                    info.TargetPath = LinkInfoPath(b, pos, size);
                    pos += size;
                }
                if (string.IsNullOrEmpty(info.TargetPath)) info.TargetPath = idListPath;

                bool unicode = (flags & IsUnicode) != 0;
                // The name (description) and working folder are read only to step past them.
                if ((flags & HasName) != 0) Counted(b, ref pos, unicode);
                if ((flags & HasRelativePath) != 0) info.RelativePath = Counted(b, ref pos, unicode);
                if ((flags & HasWorkingDir) != 0) Counted(b, ref pos, unicode);
                if ((flags & HasArguments) != 0) info.Arguments = Counted(b, ref pos, unicode);
                if ((flags & HasIconLocation) != 0) info.IconLocation = Counted(b, ref pos, unicode);

                // Extra data blocks until the terminal block (size below 4).
                while (pos + 8 <= b.Length)
                {
                    int size = (int)U32(b, pos);
                    if (size < 8 || pos + size > b.Length) break;
                    if (U32(b, pos + 4) == EnvironmentBlockSig && size >= 0x314)
                    {
                        string w = Utf16Z(b, pos + 8 + 260, 520);
                        info.EnvironmentTarget = !string.IsNullOrEmpty(w) ? w : AnsiZ(b, pos + 8, 260);
                    }
                    pos += size;
                }
                info.ParseOk = true;
            }
            catch { info.ParseOk = false; }
            return info;
        }

        // LocalBasePath + CommonPathSuffix, or NetName\CommonPathSuffix for a network target;
        // the Unicode forms when the header carries them.
        private static string LinkInfoPath(byte[] b, int start, int size)
        {
            int headerSize = (int)U32(b, start + 4);
            uint liFlags = U32(b, start + 8);
            int localOff = (int)U32(b, start + 16);
            int netOff = (int)U32(b, start + 20);
            int suffixOff = (int)U32(b, start + 24);
            string suffix = null;
            string local = null;
            if (headerSize >= 0x24)
            {
                int localW = (int)U32(b, start + 28);
                int suffixW = (int)U32(b, start + 32);
                if ((liFlags & 1) != 0 && localW > 0) local = Utf16Z(b, start + localW, size - localW);
                if (suffixW > 0) suffix = Utf16Z(b, start + suffixW, size - suffixW);
            }
            if (local == null && (liFlags & 1) != 0 && localOff > 0) local = AnsiZ(b, start + localOff, size - localOff);
            if (suffix == null && suffixOff > 0) suffix = AnsiZ(b, start + suffixOff, size - suffixOff);
            if (!string.IsNullOrEmpty(local)) return Join(local, suffix);

            if ((liFlags & 2) != 0 && netOff > 0)
            {
                int net = start + netOff;
                int netNameOff = (int)U32(b, net + 8);
                string netName = null;
                if (netNameOff > 0x14) { int w = (int)U32(b, net + 20); if (w > 0) netName = Utf16Z(b, net + w, size - netOff - w); }
                if (netName == null && netNameOff > 0) netName = AnsiZ(b, net + netNameOff, size - netOff - netNameOff);
                if (!string.IsNullOrEmpty(netName)) return Join(netName, suffix);
            }
            return null;
        }

        // A path from the shell item IDs: the drive item, then one file-entry item per folder
        // level, using the long name from the item's extension block when it has one.
        private static string IdListPath(byte[] b, int start, int size)
        {
            var parts = new List<string>();
            string drive = null;
            int pos = start, end = Math.Min(b.Length, start + size);
            while (pos + 2 <= end)
            {
                int itemSize = U16(b, pos);
                if (itemSize == 0 || pos + itemSize > end) break;
                if (itemSize >= 3)
                {
                    byte type = b[pos + 2];
                    if (type == 0x2F && itemSize >= 6)
                        drive = AnsiZ(b, pos + 3, itemSize - 3);
                    else if ((type & 0x70) == 0x30 && itemSize > 14)
                    {
                        // Type bit 0x04 marks a primary name stored as UTF-16.
                        string shortName = (type & 0x04) != 0 ? Utf16Z(b, pos + 14, itemSize - 14) : AnsiZ(b, pos + 14, itemSize - 14);
                        string longName = LongName(b, pos, itemSize);
                        string name = !string.IsNullOrEmpty(longName) ? longName : shortName;
                        if (!string.IsNullOrEmpty(name)) parts.Add(name);
                    }
                }
                pos += itemSize;
            }
            if (drive == null && parts.Count == 0) return null;
            string path = drive ?? "";
            foreach (string p in parts) path = Join(path, p);
            return path;
        }

        // The BEEF0004 extension block of a file-entry item holds the long Unicode name.
        private static string LongName(byte[] b, int item, int itemSize)
        {
            for (int i = item + 14; i + 8 <= item + itemSize; i++)
            {
                if (b[i] != 0x04 || b[i + 1] != 0x00 || b[i + 2] != 0xEF || b[i + 3] != 0xBE) continue;
                int ext = i - 4;                       // size(2) version(2) signature(4)
                int extSize = U16(b, ext);
                int version = U16(b, ext + 2);
                int nameAt = ext + (version >= 9 ? 46 : version == 8 ? 42 : version == 7 ? 38 : version >= 3 ? 20 : 0);
                if (nameAt <= ext || nameAt >= ext + extSize) return null;
                return Utf16Z(b, nameAt, ext + extSize - nameAt);
            }
            return null;
        }

        private static string Counted(byte[] b, ref int pos, bool unicode)
        {
            int n = U16(b, pos);
            pos += 2;
            int bytes = unicode ? n * 2 : n;
            if (pos + bytes > b.Length) throw new ArgumentException("string data cut short");
            string s = unicode ? Encoding.Unicode.GetString(b, pos, bytes) : Encoding.Default.GetString(b, pos, bytes);
            pos += bytes;
            return s;
        }

        private static string Join(string a, string c)
        {
            if (string.IsNullOrEmpty(c)) return a;
            if (string.IsNullOrEmpty(a)) return c;
            return a.EndsWith("\\", StringComparison.Ordinal) ? a + c : a + "\\" + c;
        }

        private static string AnsiZ(byte[] b, int at, int max)
        {
            if (at < 0 || at >= b.Length) return null;
            int end = at, limit = Math.Min(b.Length, at + Math.Max(0, max));
            while (end < limit && b[end] != 0) end++;
            return Encoding.Default.GetString(b, at, end - at);
        }

        private static string Utf16Z(byte[] b, int at, int max)
        {
            if (at < 0 || at >= b.Length) return null;
            int end = at, limit = Math.Min(b.Length, at + Math.Max(0, max));
            while (end + 1 < limit && (b[end] != 0 || b[end + 1] != 0)) end += 2;
            return Encoding.Unicode.GetString(b, at, end - at);
        }

        private static int U16(byte[] b, int at)
        {
            if (at < 0 || at + 2 > b.Length) throw new ArgumentException("cut short");
            return b[at] | (b[at + 1] << 8);
        }

        private static uint U32(byte[] b, int at)
        {
            if (at < 0 || at + 4 > b.Length) throw new ArgumentException("cut short");
            return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));
        }
    }
}
