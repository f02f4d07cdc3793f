using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DraneMex
{
    /// <summary>The processes whose image file lies under a folder, never this process.</summary>
    internal static class Processes
    {
        public static int CountUnder(string dir)
        {
            List<Process> found = Under(dir);
            found.ForEach(p => p.Dispose());
            return found.Count;
        }

        /// <summary>
        /// Kills the processes running from under <paramref name="dir"/> and waits for them
        /// for at most <paramref name="timeoutMs"/> in all; returns how many were stopped.
        /// </summary>
        public static int KillUnder(string dir, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            int stopped = 0;
            foreach (Process p in Under(dir))
            {
                using (p)
                {
                    try
                    {
                        p.Kill();
                        p.WaitForExit((int)Math.Max(0, timeoutMs - sw.ElapsedMilliseconds));
                        stopped++;
                        Log.Write("Processo {0} encerrado.", p.Id);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Não foi possível encerrar o processo {0}: {1}", p.Id, ex.Message);
                    }
                }
            }
            return stopped;
        }

        static List<Process> Under(string dir)
        {
            var found = new List<Process>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                string image = null;
                try
                {
                    // Processes of other users or sessions deny access to their modules.
                    if (p.Id != self)
                    {
                        image = p.MainModule.FileName;
                    }
                }
                catch (Exception)
                {
                }
                if (image != null && CommonPaths.IsInside(image, dir))
                {
                    found.Add(p);
                }
                else
                {
                    p.Dispose();
                }
            }
            return found;
        }
    }
}
