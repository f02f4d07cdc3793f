using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DraneMex
{
    /// <summary>
    /// The setup log in the temp folder.  Lines come from the UI thread and from the install's
    /// worker thread; a log that cannot be written never stops the install.
    /// </summary>
    internal static class Log
    {
        static readonly object Sync = new object();
        static string path;

        /// <summary>Sends the following lines to <paramref name="fileName"/> in the temp folder.</summary>
        public static void Init(string fileName)
        {
            try
            {
                path = Path.Combine(Path.GetTempPath(), fileName);
            }
            catch (Exception)
            {
                path = null;
            }
        }

        /// <summary>Appends one timestamped line; before Init, or on any failure, nothing is written.</summary>
        public static void Write(string format, params object[] args)
        {
            try
            {
                string text = args == null || args.Length == 0
                    ? format
                    : string.Format(CultureInfo.InvariantCulture, format, args);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + "  " + text + Environment.NewLine;
                lock (Sync)
                {
                    if (path != null)
                    {
                        File.AppendAllText(path, line, new UTF8Encoding(false));
                    }
                }
            }
            catch (Exception)
            {
                // The log is a help, not a step of the install.
            }
        }
    }
}
