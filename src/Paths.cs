using System;
using System.IO;

namespace DraneMex
{
    /// <summary>Where DraneMex and its links live for the current user.</summary>
    internal static class Product
    {
        /// <summary>LocalAppData\Programs\DraneMex.</summary>
        public static string DefaultInstallDir
        {
            get { return Path.Combine(LocalAppData(), "Programs", "DraneMex"); }
        }

        /// <summary>DraneMex.lnk in the user's Start Menu Programs folder.</summary>
        public static string StartMenuShortcutPath
        {
            get
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                // Mono has no Start Menu folder: the link goes where Windows keeps it, under the
                // roaming AppData.
                if (string.IsNullOrEmpty(programs))
                {
                    programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Microsoft", "Windows", "Start Menu", "Programs");
                }
                return Path.Combine(programs, "DraneMex.lnk");
            }
        }

        /// <summary>DraneMex.lnk on the user's Desktop.</summary>
        public static string DesktopShortcutPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DraneMex.lnk"); }
        }

        /// <summary>The user's AppData\Local folder.</summary>
        public static string LocalAppData()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }

    /// <summary>Path comparisons used before anything is deleted or cleaned up.</summary>
    internal static class CommonPaths
    {
        /// <summary>Full path without a trailing separator (a root keeps its own); null when invalid.</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            try
            {
                string full = Path.GetFullPath(path.Trim());
                string root = Path.GetPathRoot(full) ?? "";
                return full.Length > root.Length
                    ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    : full;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>True when the path is a drive or share root (or "/").</summary>
        public static bool IsRoot(string path)
        {
            string normalized = Normalize(path);
            return normalized != null
                && string.Equals(normalized, Path.GetPathRoot(normalized), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when both paths name the same folder, ignoring case.</summary>
        public static bool AreSame(string a, string b)
        {
            string first = Normalize(a);
            string second = Normalize(b);
            return first != null && second != null
                && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when <paramref name="path"/> lies strictly below <paramref name="folder"/>.</summary>
        public static bool IsInside(string path, string folder)
        {
            string p = Normalize(path);
            string f = Normalize(folder);
            if (p == null || f == null)
            {
                return false;
            }
            // The separator stops C:\App from containing C:\AppData.
            string prefix = f.EndsWith(Path.DirectorySeparatorChar.ToString()) ? f : f + Path.DirectorySeparatorChar;
            return p.Length > prefix.Length && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The .exe that a command line starts, quoted ("C:\x\a.exe" "%1") or not
        /// (C:\x\a.exe --tray); null when it names none.
        /// </summary>
        public static string ExtractExePath(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return null;
            }
            string s = commandLine.Trim();
            if (s.StartsWith("\""))
            {
                int close = s.IndexOf('"', 1);
                s = close < 0 ? s.Substring(1) : s.Substring(1, close - 1);
            }
            // Unquoted paths may hold spaces, so the first ".exe" that ends a word ends the path.
            for (int i = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = s.IndexOf(".exe", i + 1, StringComparison.OrdinalIgnoreCase))
            {
                int end = i + 4;
                if (end == s.Length || char.IsWhiteSpace(s[end]))
                {
                    return s.Substring(0, end).Trim();
                }
            }
            return null;
        }
    }
}
