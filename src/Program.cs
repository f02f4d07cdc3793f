using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DraneMex
{
    /// <summary>
    /// Ponto de entrada do instalador do DraneMex (Windows Forms).
    ///
    /// Inicia o log, lê os parâmetros, pode salvar uma prévia da janela, garante que só
    /// um instalador rode por vez e executa a instalação sem janela (--silent) ou com a
    /// janela de progresso.
    /// </summary>
    static class SetupProgram
    {
        private const string MsgAlreadyRunning = "Outro instalador do DraneMex já está em execução.";

        [STAThread]
        static int Main(string[] args)
        {
            Log.Init("DraneMex-Setup.log");
            Log.Write("DraneMex Setup {0} | argumentos: {1}", "2.1.18", string.Join(" ", args));

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                Log.Write("Exceção não tratada: {0}", e.ExceptionObject);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Erros na interface são registrados no log em vez de encerrar o processo.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => Log.Write("Erro na interface: {0}", e.Exception);

            string argError;
            SetupOptions options = SetupOptions.Parse(args, out argError);
            if (argError != null)
            {
                Log.Write("Parâmetros inválidos: {0}", argError);
                if (!options.Silent)
                    MessageBox.Show(argError, "DraneMex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            Log.Write("Opções: {0}", options);

            // Preview mode only renders the window to a file. It skips the mutex and does no
            // installation.
            if (options.PreviewFile != null)
            {
                if (options.PreviewState == "update") options.Updated = true;
                using (SplashForm form = new SplashForm(options))
                    form.SavePreview(options.PreviewFile, options.PreviewState ?? "install",
                        options.PreviewProgress, options.PreviewDpi);
                Log.Write("Prévia salva em {0}", options.PreviewFile);
                return 0;
            }

            // Não prender a pasta de onde o instalador foi aberto como diretório atual.
            try { Environment.CurrentDirectory = Path.GetTempPath(); } catch (Exception) { }

            // Mutex para não rodar duas instalações ao mesmo tempo.
            Mutex mutex;
            bool createdNew;
            // The mutex name uses the Local\ prefix, so it is scoped to the current session.
            try { mutex = new Mutex(true, "Local\\DraneMex-Setup", out createdNew); }
            catch (Exception e)
            {
                Log.Write("Não foi possível criar o mutex: {0}", e.Message);
                if (!options.Silent)
                    MessageBox.Show(MsgAlreadyRunning, "DraneMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            if (!createdNew)
            {
                Log.Write("Outro instalador (ou o desinstalador) já está aberto.");
                mutex.Dispose();
                // In silent mode there is no window to focus, so the run just fails with code 1.
                if (options.Silent) return 1;
                // Traz para frente a janela do instalador já aberto; se não houver, avisa.
                if (UiNative.ActivateWindow("Instalando DraneMex", 2000)) return 0;
                MessageBox.Show(MsgAlreadyRunning, "DraneMex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }

            try
            {
                return options.Silent ? RunSilent(options) : RunWithWindow(options);
            }
            finally
            {
                if (mutex != null)
                {
                    // ReleaseMutex can throw if this thread does not own the mutex. That is
                    // ignored so that Dispose still runs.
                    try { mutex.ReleaseMutex(); } catch (Exception) { }
                    mutex.Dispose();
                }
            }
        }

        private static int RunSilent(SetupOptions options)
        {
            try
            {
                var job = new InstallJob(options, new SilentReporter());
                job.Run();
                Log.Write("Instalação silenciosa concluída.");
                return 0;
            }
            catch (Exception e)
            {
                // Every failure of a silent install ends up as exit code 1, with the details
                // written only to the log.
                Log.Write("Falha na instalação silenciosa: {0}", e);
                return 1;
            }
        }

        private static int RunWithWindow(SetupOptions options)
        {
            using (SplashForm splash = new SplashForm(options))
            {
                Application.Run(splash);
                Log.Write("Instalador encerrado (código {0}).", splash.ExitCode);
                return splash.ExitCode;
            }
        }
    }
}
