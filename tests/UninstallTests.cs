/*
 * Installs silently into the test folder, plants registry entries that do and do not point into
 * it, runs the uninstaller and checks that only the entries pointing into the folder are gone.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DraneMex.Tests
{
    public class UninstallTests : SetupTest
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Handler = @"Software\Classes\dranemex";

        [Fact]
        public void UninstallerRemovesWhatPointsIntoItsFolderAndNothingElse()
        {
            Assert.Equal(0, Setup("--silent", "--no-launch", "--dir", Dir));
            string exe = Path.Combine(Dir, "SolmeTix.exe");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("DraneMex", "\"" + exe + "\" --tray");
                run.SetValue("Other", "/opt/other/other.exe --tray");
            }
            using (RegistryKey open = Registry.CurrentUser.CreateSubKey(Handler + @"\shell\open\command"))
                open.SetValue(null, "\"" + exe + "\" \"%1\"");

            // The uninstaller returns 0 as soon as it has started its copy, before anything is
            // removed, so the test waits for the copy's closing log line in the temp folder.
            Assert.Equal(0, Run(Path.Combine(Dir, "Desinstalar DraneMex.exe"), "--silent"));
            WaitFor(() => ReadLog("DraneMex-Uninstall.log").Contains("DraneMex removido de"));

            Assert.False(Directory.Exists(Dir));
            Assert.False(File.Exists(Product.StartMenuShortcutPath));
            Assert.False(File.Exists(Product.DesktopShortcutPath));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Handler));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                Assert.Null(run.GetValue("DraneMex"));
                Assert.Equal("/opt/other/other.exe --tray", run.GetValue("Other"));
                // The foreign Run value is deleted by hand because the registry is shared by every
                // test.
                run.DeleteValue("Other");
            }
        }
    }
}
