using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DraneMex
{
    /// <summary>kernel32 calls of the installer.</summary>
    internal static class SetupNative
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable,
            out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
    }

    /// <summary>user32 calls that reach another process's window.</summary>
    internal static class UiNative
    {
        const int SW_RESTORE = 9;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Looks for the top-level window titled <paramref name="title"/> for up to
        /// <paramref name="timeoutMs"/>, restores it and brings it forward; false when it is not
        /// found or user32 is missing.
        /// </summary>
        public static bool ActivateWindow(string title, int timeoutMs)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    IntPtr window = FindWindow(null, title);
                    if (window != IntPtr.Zero)
                    {
                        ShowWindow(window, SW_RESTORE);
                        SetForegroundWindow(window);
                        return true;
                    }
                    if (sw.ElapsedMilliseconds >= timeoutMs)
                    {
                        return false;
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível trazer a janela \"{0}\" para frente: {1}", title, ex.Message);
                return false;
            }
        }
    }
}
