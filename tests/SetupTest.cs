using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share the user's registry and links (one HOME for the run), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneMex.Tests
{
    /// <summary>
    /// Each test gets a folder of its own, with D as the install folder and tmp as the temp
    /// folder of the programs it starts, and no install registered or linked before it.
    /// </summary>
    public abstract class SetupTest : IDisposable
    {
        protected const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DraneMex";
        protected readonly string Root;
        protected readonly string Temp;
        protected readonly string Dir;

        protected SetupTest()
        {
            Root = Path.Combine(Path.GetTempPath(), "dranemex-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Temp = Path.Combine(Root, "tmp");
            Dir = Path.Combine(Root, "D");
            Directory.CreateDirectory(Temp);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            foreach (string lnk in new[] { Product.StartMenuShortcutPath, Product.DesktopShortcutPath })
            {
                if (File.Exists(lnk)) File.Delete(lnk);
            }
            if (Directory.Exists(Product.DefaultInstallDir)) Directory.Delete(Product.DefaultInstallDir, true);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Runs DraneMex-Setup.exe as a user would and returns its exit code.</summary>
        protected int Setup(params string[] args)
        {
            return Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DraneMex-Setup.exe"), args);
        }

        protected int Run(string exe, params string[] args)
        {
            var start = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            start.EnvironmentVariables["TMPDIR"] = Temp;
            start.EnvironmentVariables["TEMP"] = Temp;
            using (Process p = Process.Start(start))
            {
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " did not end.");
                }
                return p.ExitCode;
            }
        }

        protected string ReadLog(string name)
        {
            string path = Path.Combine(Temp, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        protected static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 60000, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
