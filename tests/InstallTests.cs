/*
 * Runs the installer through the Setup helper and checks its exit code together with what lands on
 * disk. The checks cover the payload and marker files, the registered install location, the Start
 * Menu and Desktop links, the setup log, and the file the started app appends to. Each test drives
 * several runs in sequence against the Dir, Root and Temp folders. Later runs check that earlier
 * state is kept or replaced as their options say.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DraneMex.Tests
{
    public class InstallTests : SetupTest
    {
        string Started { get { return Path.Combine(Temp, "SolmeTix-started.txt"); } }

        [Fact]
        public void SilentInstallDeliversPayloadLinksEntryAndStartsTheApp()
        {
            Assert.Equal(0, Setup("--silent", "--dir", Dir));

            foreach (string file in new[] { "SolmeTix.exe", ".dranemex-install", "Desinstalar DraneMex.exe" })
                Assert.True(File.Exists(Path.Combine(Dir, file)), file);
            Assert.Equal(Dir, UninstallEntry.ReadInstallLocation());
            Assert.True(Shortcuts.PointsInto(Product.StartMenuShortcutPath, Dir));
            Assert.True(Shortcuts.PointsInto(Product.DesktopShortcutPath, Dir));
            // The launched app writes its line on its own, so the test polls for it; the line
            // starts with the folder the app ran from, followed by a space.
            WaitFor(() => File.Exists(Started) && File.ReadAllText(Started).StartsWith(Dir + " "));

            string other = Path.Combine(Root, "Other");
            // Each --no-* option turns off one effect. The registered location and the Desktop
            // link still name Dir, and the single line in Started shows that no second launch
            // happened.
            Assert.Equal(0, Setup("--silent", "--dir", other, "--no-launch", "--no-shortcuts", "--no-registry"));
            Assert.True(File.Exists(Path.Combine(other, "SolmeTix.exe")));
            Assert.Equal(Dir, UninstallEntry.ReadInstallLocation());
            Assert.True(Shortcuts.PointsInto(Product.DesktopShortcutPath, Dir));
            Assert.Single(File.ReadAllLines(Started));
        }

        [Fact]
        public void UpdateSwapsTheTreeStopsItsProcessesAndLeavesLinksAsTheUserHasThem()
        {
            Assert.Equal(0, Setup("--silent", "--no-launch", "--dir", Dir));
            File.Delete(Product.DesktopShortcutPath);
            File.WriteAllText(Path.Combine(Dir, "old.txt"), "from the last version");
            string sleep = Path.Combine(Dir, "sleep");
            // A running process whose image lies under Dir; WaitForExit succeeding within five
            // seconds confirms that the update ended it.
            File.Copy("/bin/sleep", sleep);
            using (Process running = Process.Start(sleep, "60"))
            {
                Assert.Equal(0, Setup("--updated", "--dir", Dir));
                Assert.True(running.WaitForExit(5000));
            }

            Assert.True(File.Exists(Path.Combine(Dir, "SolmeTix.exe")));
            Assert.False(File.Exists(Path.Combine(Dir, "old.txt")));
            // Only Dir and Temp remain under Root, so the update leaves no other folder behind,
            // and the Desktop link the user deleted is not recreated.
            Assert.Equal(new[] { Dir, Temp }, Directory.GetDirectories(Root));
            Assert.True(Shortcuts.PointsInto(Product.StartMenuShortcutPath, Dir));
            Assert.False(File.Exists(Product.DesktopShortcutPath));
            Assert.False(File.Exists(Started));
        }

        [Fact]
        public void WrongInputExitsOneWithTheReasonAndDeletesNothing()
        {
            Assert.Equal(1, Setup("--silent", "--dir"));
            Assert.Contains("Informe a pasta depois de --dir.", ReadLog("DraneMex-Setup.log"));
            Assert.Equal(1, Setup("--silent", "/D", Dir));
            Assert.Contains("Informe a pasta em /D=<pasta>.", ReadLog("DraneMex-Setup.log"));
            // A drive root and a folder that contains LocalAppData are both refused before
            // anything changes.
            Assert.Equal(1, Setup("--silent", "--dir", Path.GetPathRoot(Root)));
            Assert.Contains("é a raiz de um disco", ReadLog("DraneMex-Setup.log"));
            // The folder above LocalAppData holds a protected folder.
            Assert.Equal(1, Setup("--silent", "--dir", Path.GetDirectoryName(Product.LocalAppData())));
            Assert.Contains("é (ou contém)", ReadLog("DraneMex-Setup.log"));

            string notes = Path.Combine(Dir, "notes.txt");
            Directory.CreateDirectory(Dir);
            File.WriteAllText(notes, "someone else's");
            // An existing folder that holds files but lacks the .dranemex-install marker is
            // refused, and its file is kept.
            Assert.Equal(1, Setup("--silent", "--dir", Dir));
            Assert.Contains("não é uma instalação do DraneMex", ReadLog("DraneMex-Setup.log"));
            Assert.Equal(new[] { notes }, Directory.GetFiles(Dir));
        }

        [Fact]
        public void SilentRunExitsOneWhileAnotherInstallerHoldsTheMutex()
        {
            using (new Mutex(true, "Local\\DraneMex-Setup"))
            {
                MethodInfo main = typeof(SetupOptions).Assembly.EntryPoint;
                // Calls the installer's entry point directly while this test holds the
                // Local\DraneMex-Setup mutex; it must return 1 without creating Dir.
                Assert.Equal(1, main.Invoke(null, new object[] { new[] { "--silent", "--dir", Dir } }));
            }
            Assert.False(Directory.Exists(Dir));
        }

        [Fact]
        public void WithoutDirTheRegisteredFolderIsUsedWhileItIsOurs()
        {
            Assert.Equal(0, Setup("--silent", "--no-launch", "--dir", Dir));
            File.Delete(Path.Combine(Dir, "SolmeTix.exe"));
            // Without --dir, the registered folder is reused while its marker exists, even though
            // SolmeTix.exe was deleted; once the marker is gone, the default folder is used
            // instead.
            Assert.Equal(0, Setup("--silent", "--no-launch"));
            Assert.True(File.Exists(Path.Combine(Dir, "SolmeTix.exe")));
            Assert.False(Directory.Exists(Product.DefaultInstallDir));

            File.Delete(Path.Combine(Dir, ".dranemex-install"));
            Assert.Equal(0, Setup("--silent", "--no-launch"));
            Assert.True(File.Exists(Path.Combine(Product.DefaultInstallDir, "SolmeTix.exe")));
        }
    }
}
