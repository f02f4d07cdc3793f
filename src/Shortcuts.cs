using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DraneMex
{
    /// <summary>
    /// Shell links (.lnk, MS-SHLLINK) written and read by the installer itself, with no COM:
    /// the same bytes on Windows and under Mono.
    /// </summary>
    internal static class Shortcuts
    {
        const int HeaderSize = 0x4C;
        const int LinkInfoHeaderSize = 0x24;
        const uint HasLinkTargetIDList = 0x01;
        const uint HasLinkInfo = 0x02;
        const uint HasName = 0x04;
        const uint HasWorkingDir = 0x10;
        const uint HasIconLocation = 0x40;
        const uint IsUnicode = 0x80;
        const int VolumeIDAndLocalBasePath = 0x01;
        const uint PropertyStoreSignature = 0xA0000009;
        const int PropertyStorageVersion = 0x53505331;
        const ushort VT_LPWSTR = 0x1F;
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        // System.AppUserModel.ID is property 5 of this format.
        static readonly Guid AppUserModelFormat = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");
        const int AppUserModelIdProperty = 5;

        const int SHCNE_UPDATEITEM = 0x00002000;
        const uint SHCNF_PATHW = 0x0005;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern void SHChangeNotify(int eventId, uint flags, string item1, IntPtr item2);

        /// <summary>Writes (or replaces) <paramref name="lnkPath"/> as a link to <paramref name="targetPath"/>.</summary>
        public static void Create(string lnkPath, string targetPath, string workingDir, string iconPath,
                                  string appName, string appUserModelId)
        {
            using (var buffer = new MemoryStream())
            using (var w = new BinaryWriter(buffer))
            {
                // ShellLinkHeader
                w.Write(HeaderSize);
                w.Write(LinkClsid.ToByteArray());
                w.Write(HasLinkInfo | HasName | HasWorkingDir | HasIconLocation | IsUnicode);
                w.Write((int)FileAttributes.Archive);
                w.Write(0L);                // creation time
                w.Write(0L);                // access time
                w.Write(0L);                // write time
                w.Write(0);                 // file size
                w.Write(0);                 // icon index
                w.Write(1);                 // SW_SHOWNORMAL
                w.Write((ushort)0);         // no hot key
                w.Write(new byte[10]);      // reserved

                WriteLinkInfo(w, targetPath);
                // StringData, in the order of the format: name, working dir, icon location.
                WriteString(w, appName);
                WriteString(w, workingDir);
                WriteString(w, iconPath);
                WriteAppUserModelId(w, appUserModelId);
                w.Write(0);                 // TerminalBlock
                w.Flush();
                File.WriteAllBytes(lnkPath, buffer.ToArray());
            }
        }

        /// <summary>True when <paramref name="lnkPath"/> is a link whose target lies inside <paramref name="dir"/>.</summary>
        public static bool PointsInto(string lnkPath, string dir)
        {
            try
            {
                if (!File.Exists(lnkPath))
                {
                    return false;
                }
                string target = ReadTarget(File.ReadAllBytes(lnkPath));
                return target != null && CommonPaths.IsInside(target, dir);
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível ler o atalho \"{0}\": {1}", lnkPath, ex.Message);
                return false;
            }
        }

        /// <summary>Tells the shell that these items changed, so it drops cached icons.</summary>
        public static void NotifyShell(string[] paths)
        {
            try
            {
                foreach (string path in paths)
                {
                    SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, path, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível avisar o shell sobre os atalhos: {0}", ex.Message);
            }
        }

        /// <summary>LinkInfo with a local base path (ANSI and Unicode) on a fixed drive.</summary>
        static void WriteLinkInfo(BinaryWriter w, string target)
        {
            byte[] ansi = Encoding.Default.GetBytes(target + "\0");
            byte[] unicode = Encoding.Unicode.GetBytes(target + "\0");
            const int volumeIdSize = 0x11;  // four fields and an empty label
            int basePath = LinkInfoHeaderSize + volumeIdSize;
            int suffix = basePath + ansi.Length;
            int basePathUnicode = suffix + 1;
            int suffixUnicode = basePathUnicode + unicode.Length;

            w.Write(suffixUnicode + 2);
            w.Write(LinkInfoHeaderSize);
            w.Write(VolumeIDAndLocalBasePath);
            w.Write(LinkInfoHeaderSize);    // VolumeID offset
            w.Write(basePath);
            w.Write(0);                     // no network link
            w.Write(suffix);
            w.Write(basePathUnicode);
            w.Write(suffixUnicode);

            w.Write(volumeIdSize);
            w.Write(3);                     // DRIVE_FIXED
            w.Write(0);                     // serial number
            w.Write(0x10);                  // label offset
            w.Write((byte)0);               // empty label

            w.Write(ansi);
            w.Write((byte)0);               // empty common path suffix
            w.Write(unicode);
            w.Write((ushort)0);
        }

        static void WriteString(BinaryWriter w, string value)
        {
            w.Write((ushort)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>PropertyStoreDataBlock holding System.AppUserModel.ID as a VT_LPWSTR.</summary>
        static void WriteAppUserModelId(BinaryWriter w, string id)
        {
            byte[] chars = Encoding.Unicode.GetBytes(id + "\0");
            int padded = (chars.Length + 3) & ~3;
            int valueSize = 4 + 4 + 1 + 2 + 2 + 4 + padded;
            int storageSize = 4 + 4 + 16 + valueSize + 4;

            w.Write(4 + 4 + storageSize + 4);
            w.Write(PropertyStoreSignature);
            w.Write(storageSize);
            w.Write(PropertyStorageVersion);
            w.Write(AppUserModelFormat.ToByteArray());
            w.Write(valueSize);
            w.Write(AppUserModelIdProperty);
            w.Write((byte)0);
            w.Write(VT_LPWSTR);
            w.Write((ushort)0);
            w.Write(id.Length + 1);
            w.Write(chars);
            w.Write(new byte[padded - chars.Length]);
            w.Write(0);                     // end of the values
            w.Write(0);                     // end of the storages
        }

        /// <summary>The local path a link points at, or null when it is not a link or names none.</summary>
        static string ReadTarget(byte[] b)
        {
            if (b.Length < HeaderSize || BitConverter.ToInt32(b, 0) != HeaderSize)
            {
                return null;
            }
            var clsid = new byte[16];
            Array.Copy(b, 4, clsid, 0, 16);
            if (new Guid(clsid) != LinkClsid)
            {
                return null;
            }
            uint flags = BitConverter.ToUInt32(b, 20);
            int info = HeaderSize;
            if ((flags & HasLinkTargetIDList) != 0)
            {
                info += 2 + BitConverter.ToUInt16(b, info);
            }
            if ((flags & HasLinkInfo) == 0 || (BitConverter.ToInt32(b, info + 8) & VolumeIDAndLocalBasePath) == 0)
            {
                return null;
            }
            if (BitConverter.ToInt32(b, info + 4) >= LinkInfoHeaderSize)
            {
                return ReadUnicode(b, info + BitConverter.ToInt32(b, info + 28))
                    + ReadUnicode(b, info + BitConverter.ToInt32(b, info + 32));
            }
            return ReadAnsi(b, info + BitConverter.ToInt32(b, info + 16))
                + ReadAnsi(b, info + BitConverter.ToInt32(b, info + 24));
        }

        static string ReadUnicode(byte[] b, int start)
        {
            int end = start;
            while (b[end] != 0 || b[end + 1] != 0)
            {
                end += 2;
            }
            return Encoding.Unicode.GetString(b, start, end - start);
        }

        static string ReadAnsi(byte[] b, int start)
        {
            int end = Array.IndexOf(b, (byte)0, start);
            return Encoding.Default.GetString(b, start, end - start);
        }
    }
}
