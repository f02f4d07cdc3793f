/*
 * Builds shell links with Shortcuts.Create in the test's own folder and checks them two ways:
 * through Shortcuts.PointsInto, and by searching the raw bytes of the written file for the
 * description and the app user model ID.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DraneMex.Tests
{
    public class ShortcutTests : SetupTest
    {
        [Fact]
        public void LinkPointsIntoItsTargetFolderOnly()
        {
            string lnk = Path.Combine(Root, "DraneMex.lnk"), exe = Path.Combine(Dir, "SolmeTix.exe");
            Shortcuts.Create(lnk, exe, Dir, exe, "DraneMex", "com.dranemex.app");
            Assert.True(Shortcuts.PointsInto(lnk, Dir));
            // A sibling whose path merely begins with Dir must not count, and neither may the
            // target file itself when it is given as the folder.
            Assert.False(Shortcuts.PointsInto(lnk, Dir + "2"));
            Assert.False(Shortcuts.PointsInto(lnk, exe));
            // A missing file, and a text file longer than the 76-byte header, both yield false
            // rather than an error.
            Assert.False(Shortcuts.PointsInto(Path.Combine(Root, "missing.lnk"), Dir));
            string text = Path.Combine(Root, "notes.lnk");
            File.WriteAllText(text, "not a shell link, but long enough to hold a link header of 76 bytes......");
            Assert.False(Shortcuts.PointsInto(text, Dir));
        }

        [Fact]
        public void LinkCarriesTheDescriptionAndTheAppUserModelId()
        {
            string lnk = Path.Combine(Root, "DraneMex.lnk"), exe = Path.Combine(Dir, "SolmeTix.exe");
            Shortcuts.Create(lnk, exe, Dir, exe, "DraneMex", "com.dranemex.app");
            byte[] bytes = File.ReadAllBytes(lnk);

            // The description must appear after the 76-byte header (0x4C), prefixed by its length
            // in characters, which is 8 for "DraneMex".
            Assert.True(IndexOf(bytes, Concat(new byte[] { 8, 0 }, Encoding.Unicode.GetBytes("DraneMex"))) > 0x4C);
            int format = IndexOf(bytes, new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3").ToByteArray());
            Assert.Equal(0x53505331, BitConverter.ToInt32(bytes, format - 4));
            Assert.Equal(5, BitConverter.ToInt32(bytes, format + 20));      // System.AppUserModel.ID
            Assert.Equal(0x1F, BitConverter.ToUInt16(bytes, format + 25));  // VT_LPWSTR
            // 17 is the character count of "com.dranemex.app" plus its terminating null, so the
            // string read at format + 33 spans 17 × 2 = 34 bytes of UTF-16.
            Assert.Equal(17, BitConverter.ToInt32(bytes, format + 29));
            Assert.Equal("com.dranemex.app\0", Encoding.Unicode.GetString(bytes, format + 33, 34));
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            var all = new byte[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        /// <summary>
        /// Naive scan that returns the first offset where needle starts in haystack, or -1 if it
        /// never does.
        /// </summary>
        static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
