/*
 * Runs the uninstall in two stages. Started from the install folder, Main hands off to StartCopy,
 * which puts the exe and the marker file into a sibling folder, starts that copy with the same
 * arguments and returns 0 at once. Started from such a copy, Main derives the install folder from
 * the copy's folder name. Uninstall then checks the folder, asks for confirmation unless --silent,
 * takes a named mutex, stops processes, and removes the shortcuts, registry entries and the
 * folder. Failures go through Fail, which logs, shows a message unless --silent and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DraneMex
{
    /// <summary>
    /// Ponto de entrada do desinstalador ("Desinstalar DraneMex.exe", na pasta de instalação).
    ///
    /// Um exe em execução não pode ser apagado no Windows: aberto da pasta de instalação D, ele
    /// se copia com o marcador para a irmã D.uninstall-XXXXXXXX, abre a cópia com os mesmos
    /// argumentos e sai. A cópia encontra D pelo nome da própria pasta e faz a remoção; ela fica
    /// como sobra, que a próxima instalação apaga.
    /// </summary>
    static class UninstallProgram
    {
        private const string CopySuffix = ".uninstall-";
        private const string MarkerFile = ".dranemex-install";

        [STAThread]
        static int Main(string[] args)
        {
            Log.Init("DraneMex-Uninstall.log");
            Log.Write("Desinstalador do DraneMex | argumentos: {0}", string.Join(" ", args));
            bool silent = args.Any(a => string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase));
            try
            {
                string self = Assembly.GetExecutingAssembly().Location;
                string here = Path.GetDirectoryName(self);
                string name = Path.GetFileName(here);
                int mark = name.LastIndexOf(CopySuffix, StringComparison.OrdinalIgnoreCase);
                // A copy's folder name is a non-empty name followed by the suffix and exactly 8
                // characters. For example, "D.uninstall-1a2b3c4d" gives mark 1 and a length of 1 +
                // 11 + 8 = 20, so it is a copy made for D; any other folder name starts a new
                // copy.
                if (mark <= 0 || name.Length != mark + CopySuffix.Length + 8)
                {
                    return StartCopy(here, self, args);
                }
                return Uninstall(Path.Combine(Path.GetDirectoryName(here), name.Substring(0, mark)), silent);
            }
            catch (Exception e)
            {
                Log.Write("Falha na desinstalação: {0}", e);
                return Fail("Não foi possível remover o DraneMex: " + e.Message, silent);
            }
        }

        private static int StartCopy(string dir, string self, string[] args)
        {
            // The 8 characters come from a new GUID, matching the length that Main checks for.
            string copy = dir + CopySuffix + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(copy);
            string exe = Path.Combine(copy, Path.GetFileName(self));
            File.Copy(self, exe);
            string marker = Path.Combine(dir, MarkerFile);
            if (File.Exists(marker)) File.Copy(marker, Path.Combine(copy, MarkerFile));
            var start = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = copy,
            };
            // The copy is not awaited; only its handle is released, so this process can exit and
            // no longer holds its own file.
            using (Process.Start(start)) { }
            Log.Write("Cópia do desinstalador aberta em \"{0}\".", copy);
            return 0;
        }

        private static int Uninstall(string dir, bool silent)
        {
            Log.Write("Desinstalando de \"{0}\".", dir);
            if (!InstallDirs.IsSafeToDelete(dir))
                return Fail("A pasta \"" + dir + "\" não é uma instalação do DraneMex.", silent);
            // With --silent no question is asked; any answer other than Yes cancels with 1.
            if (!silent && MessageBox.Show("Remover o DraneMex de \"" + dir + "\"?", "DraneMex",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Log.Write("Desinstalação cancelada pelo usuário.");
                return 1;
            }

            bool createdNew;
            using (var mutex = new Mutex(true, "Local\\DraneMex-Setup", out createdNew))
            {
                if (!createdNew)
                    return Fail("O instalador do DraneMex está aberto. Feche-o e tente novamente.", silent);
                try
                {
                    // Processes running from the folder are stopped before any deletion, since a
                    // running exe cannot be deleted.
                    int stopped = Processes.KillUnder(dir, 15000);
                    if (stopped > 0) Log.Write("{0} processo(s) do DraneMex encerrado(s).", stopped);
                    foreach (string lnk in new[] { Product.StartMenuShortcutPath, Product.DesktopShortcutPath })
                    {
                        // Only shortcuts whose target lies inside dir are removed, and a failed
                        // delete is logged without stopping the uninstall.
                        if (!Shortcuts.PointsInto(lnk, dir)) continue;
                        try
                        {
                            File.Delete(lnk);
                            Log.Write("Atalho removido: \"{0}\".", lnk);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Falha ao remover o atalho \"{0}\": {1}", lnk, e.Message);
                        }
                    }
                    Cleanup.RemoveProtocolHandlerIfOurs(dir);
                    Cleanup.RemoveRunEntriesPointingInto(dir);
                    Cleanup.RemoveAutoStartTaskIfOurs(dir);
                    // The uninstall entry is removed only when the location it records is this
                    // folder, so uninstalling a different folder leaves it in place.
                    if (CommonPaths.AreSame(UninstallEntry.ReadInstallLocation(), dir)) UninstallEntry.Remove();
                    InstallDirs.DeleteTree(dir, 5);
                }
                finally
                {
                    // The mutex is released even when a step throws; the exception then reaches
                    // Main, which reports it through Fail.
                    mutex.ReleaseMutex();
                }
            }
            Log.Write("DraneMex removido de \"{0}\".", dir);
            return 0;
        }

        private static int Fail(string message, bool silent)
        {
            Log.Write("Desinstalação interrompida: {0}", message);
            if (!silent) MessageBox.Show(message, "DraneMex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
