/*
 * Turns the installer's command-line arguments into a settings object, then carries out the
 * install those settings describe. SetupOptions.Parse resolves the target folder, partly from the
 * uninstall registration, and adjusts flags for automatic updates. InstallJob.Run reads those
 * options, validates the folder, extracts the embedded zip into a sibling staging folder and swaps
 * it in place of the target. It then handles shortcuts, the uninstall entry and an optional
 * launch. Progress, phases and cancellation all go through one IInstallReporter, which is asked
 * about cancellation only up to the commit point, and DescribeError turns whatever Run throws into
 * a short user message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DraneMex
{
    /// <summary>
    /// What was asked of the installer on the command line.
    /// </summary>
    internal sealed class SetupOptions
    {
        /// <summary>Install without any window nor prompts.</summary>
        public bool Silent;
        /// <summary>Do not create Desktop or Start Menu shortcuts.</summary>
        public bool NoShortcuts;
        /// <summary>Do not register the app in HKCU\...\Uninstall.</summary>
        public bool NoRegistry;
        /// <summary>Do not open DraneMex when the install finishes.</summary>
        public bool NoLaunch;
        /// <summary>Update an existing install in place.</summary>
        public bool Updated;
        /// <summary>Open DraneMex even when auto-update launched the setup.</summary>
        public bool ForceRun;
        /// <summary>Directory to install into.</summary>
        public string InstallDir;
        /// <summary>File a preview of the installer window is written to.</summary>
        public string PreviewFile;
        /// <summary>Window state the preview shows.</summary>
        public string PreviewState;
        /// <summary>Progress bar fraction shown by the preview (0 to 1).</summary>
        public double PreviewProgress = 0.32;
        /// <summary>DPI the preview is rendered at.</summary>
        public int PreviewDpi = 96;

        /// <summary>
        /// Reads the command line.  Unknown arguments are logged and ignored.
        /// </summary>
        public static SetupOptions Parse(string[] args, out string error)
        {
            // Parsing carries on past a bad argument, so error ends up holding the message of the
            // last failing option. The partly filled options are returned alongside it.
            var o = new SetupOptions();
            error = null;

            // Holds the folder from /D or --dir, and the last one given wins. It is normalized
            // only after the loop, so a bad path is reported once.
            string dir = null;

            for (int i = 0; i < args.Length; i++)
            {
                // A null entry becomes an empty string, which matches no prefix and is logged as
                // ignored instead of throwing.
                var a = args[i] ?? "";
                string key;
                // The double-dash test must come before the single-dash one, otherwise "--silent"
                // would become the key "-silent" and land in the unknown branch.
                if (a.StartsWith("--"))
                {
                    key = a.Substring(2);
                }
                else if (a.StartsWith("/") || a.StartsWith("-"))
                {
                    key = a.Substring(1);
                }
                else
                {
                    Log.Write("Argumento ignorado: {0}", a);
                    continue;
                }

                // "--dir=C:\..." or "/D=C:\..."
                string value = null;
                // Requiring eq > 0 leaves an argument like "/=x" unsplit, so "=x" is matched as a
                // key and ignored as unknown. Example: "/D=C:\App" yields key "D" and value
                // "C:\App", which the case-insensitive switch sends to "d".
                int eq = key.IndexOf('=');
                if (eq > 0)
                {
                    value = key.Substring(eq + 1);
                    key = key.Substring(0, eq);
                }

                switch (key.ToLowerInvariant())
                {
                    case "silent": case "s":
                        o.Silent = true;
                        break;
                    case "no-shortcuts":
                        o.NoShortcuts = true;
                        break;
                    case "no-registry":
                        o.NoRegistry = true;
                        break;
                    case "no-launch":
                        o.NoLaunch = true;
                        break;
                    case "updated":
                        o.Updated = true;
                        break;
                    case "force-run":
                        o.ForceRun = true;
                        break;
                    case "preview":
                        // The preview options take their value either after "=" or as the next
                        // argument. Taking the next argument advances i, so the loop does not read
                        // it again as an option.
                        if (value == null && i + 1 < args.Length)
                        {
                            value = args[++i];
                        }
                        if (value == null)
                        {
                            error = "Faltou o valor de " + a + ".";
                        }
                        else
                        {
                            o.PreviewFile = Path.GetFullPath(value);
                        }
                        break;
                    case "preview-state":
                        if (value == null && i + 1 < args.Length)
                        {
                            value = args[++i];
                        }
                        if (value == null)
                        {
                            error = "Faltou o valor de " + a + ".";
                        }
                        else
                        {
                            o.PreviewState = value.ToLowerInvariant();
                        }
                        break;
                    case "preview-progress":
                        if (value == null && i + 1 < args.Length)
                        {
                            value = args[++i];
                        }
                        if (value == null)
                        {
                            error = "Faltou o valor de " + a + ".";
                        }
                        else
                        {
                            double progress;
                            // An unparsable number is ignored and the 0.32 default stays. The
                            // invariant culture makes "0.5" mean one half whatever the system
                            // locale.
                            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out progress))
                            {
                                o.PreviewProgress = progress;
                            }
                        }
                        break;
                    case "preview-dpi":
                        if (value == null && i + 1 < args.Length)
                        {
                            value = args[++i];
                        }
                        if (value == null)
                        {
                            error = "Faltou o valor de " + a + ".";
                        }
                        else
                        {
                            int dpi;
                            // As with progress, a value that does not parse leaves the default of
                            // 96 in place.
                            if (int.TryParse(value, out dpi))
                            {
                                o.PreviewDpi = dpi;
                            }
                        }
                        break;
                    // The short form only accepts its value after "=", so "/D C:\App" is an error
                    // while "--dir C:\App" takes the next argument.
                    case "d":
                        if (value == null)
                        {
                            error = "Informe a pasta em /D=<pasta>.";
                        }
                        else
                        {
                            dir = value;
                        }
                        break;
                    case "dir":
                        if (value == null && i + 1 >= args.Length)
                        {
                            error = "Informe a pasta depois de --dir.";
                        }
                        else
                        {
                            // Without an "=" value this consumes the following argument whatever
                            // it looks like, even one starting with a dash.
                            dir = value ?? args[++i];
                        }
                        break;
                    default:
                        Log.Write("Parâmetro desconhecido ignorado: {0}", a);
                        break;
                }
            }

            if (error != null)
            {
                return o;
            }

            // Runs after the loop, so it applies whatever the argument order. Example: "--updated"
            // alone sets Silent and NoLaunch to true, while "--updated --force-run" sets both to
            // false, overriding any "--silent" or "--no-launch" also passed.
            if (o.Updated)
            {
                // Automatic updates run without prompts and without relaunching,
                // unless a run was explicitly asked for.
                o.Silent = !o.ForceRun;
                o.NoLaunch = !o.ForceRun;
            }

            try
            {
                // Normalizing can throw on an empty or malformed path. Both the explicit folder
                // and the default go through it, so on success InstallDir is a full path without a
                // trailing separator.
                o.InstallDir = dir != null ? NormalizeDir(dir) : DefaultDir();
            }
            catch (Exception ex)
            {
                Log.Write("Pasta inválida \"{0}\": {1}", dir, ex.Message);
                error = "Pasta de instalação inválida: " + dir;
                return o;
            }

            // Placed after the folder is resolved because the registration comparison needs the
            // final, normalized InstallDir.
            if (o.Updated)
            {
                // Updates leave shortcuts alone and only refresh the uninstaller
                // registration when updating the registered location.
                o.NoShortcuts = true;
                // A folder that differs from the registered location, or an unreadable
                // registration, leaves the registry untouched. Updating a second copy therefore
                // does not repoint the uninstall entry.
                if (!IsRegisteredDir(o.InstallDir))
                {
                    o.NoRegistry = true;
                }
            }

            return o;
        }

        /// <summary>
        /// The caller passes an already normalized folder, so only the stored location is
        /// normalized here before the case-insensitive comparison. Any failure, including a
        /// malformed stored path, counts as not registered.
        /// </summary>
        private static bool IsRegisteredDir(string dir)
        {
            try
            {
                string registered = UninstallEntry.ReadInstallLocation();
                return !string.IsNullOrEmpty(registered) &&
                       string.Equals(NormalizeDir(registered), dir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível ler a instalação registrada: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The previous InstallLocation when present and safe to replace, otherwise Product.DefaultInstallDir.
        /// </summary>
        private static string DefaultDir()
        {
            // A registered location is reused only when InstallDirs.IsSafeToDelete accepts it. A
            // missing, unsafe or unreadable one falls back to Product.DefaultInstallDir.
            try
            {
                string registered = UninstallEntry.ReadInstallLocation();
                if (!string.IsNullOrEmpty(registered))
                {
                    string normalized = NormalizeDir(registered);
                    if (InstallDirs.IsSafeToDelete(normalized))
                    {
                        Log.Write("Instalação registrada encontrada em \"{0}\".", normalized);
                        return normalized;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Ignorando local registrado: {0}", ex.Message);
            }
            return NormalizeDir(Product.DefaultInstallDir);
        }

        /// <summary>
        /// Full path without a trailing separator; throws ArgumentException when it is empty.
        /// </summary>
        internal static string NormalizeDir(string dir)
        {
            // The order of trims matters: outer spaces, then surrounding quotes, then spaces
            // inside the quotes, and only then are environment variables expanded. Example: "
            // \"%TEMP%\App\\"  " becomes the expanded temp folder plus "\App\", whose trailing
            // separator is stripped below.
            string d = Environment.ExpandEnvironmentVariables(dir.Trim().Trim('"').Trim());
            if (d.Length == 0)
            {
                throw new ArgumentException("pasta vazia");
            }
            // GetFullPath resolves a relative path against the current directory and collapses "."
            // and ".." segments.
            d = Path.GetFullPath(d);
            string root = Path.GetPathRoot(d) ?? "";
            // Separators are stripped only down to the root, so "C:\" stays "C:\" while "C:\App\\"
            // becomes "C:\App".
            while (d.Length > root.Length && (d.EndsWith("\\") || d.EndsWith("/")))
            {
                d = d.Substring(0, d.Length - 1);
            }
            return d;
        }

        /// <summary>
        /// Gives the effective options on one line for the log; the preview settings are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "dir=\"{0}\" silent={1} noShortcuts={2} noRegistry={3} noLaunch={4} updated={5} forceRun={6}",
                InstallDir, Silent, NoShortcuts, NoRegistry, NoLaunch, Updated, ForceRun);
        }
    }

    /// <summary>Reports nothing and always continues.</summary>
    internal sealed class SilentReporter : IInstallReporter
    {
        /// <summary>
        /// Every callback does nothing and CancelRequested is constant false, so a job driven by
        /// this reporter is never cancelled through ThrowIfCanceled.
        /// </summary>
        public void OnPhase(InstallPhase phase, bool isUpdate)
        {
        }
        public void OnProgress(double fraction)
        {
        }
        public bool CancelRequested
        {
            get { return false; }
        }
        public void OnCommit()
        {
        }
    }

    /// <summary>A failure the user should be told about, with a safe short message.</summary>
    internal sealed class InstallException : Exception
    {
        /// <summary>
        /// DescribeError shows the message of this type to the user unchanged, while the inner
        /// exception keeps the detail for the log.
        /// </summary>
        public InstallException(string message) : base(message)
        {
        }
        public InstallException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Extracts the embedded payload into a sibling staging folder, swaps it into the install
    /// directory, registers the uninstaller, creates the shortcuts and (optionally) starts
    /// SolmeTix.exe.
    /// </summary>
    internal sealed class InstallJob
    {
        /// <summary>
        /// Both names must match the embedded manifest resource names exactly; OpenResource reports
        /// a missing one as a corrupt installer.
        /// </summary>
        const string PayloadResource = "DraneMex.payload.zip";
        const string UninstallerResource = "DraneMex.Uninstall.exe";

        /// <summary>Progress share used by extraction, the rest covers the other steps.</summary>
        const double ExtractShare = 0.94;
        /// <summary>Progress fraction once the swap has happened.</summary>
        const double AfterSwap = 0.97;
        /// <summary>Progress fraction once shortcuts are created.</summary>
        const double AfterShortcuts = 0.99;

        /// <summary>
        /// Used for a missing resource, a bad zip entry, a missing executable after the swap, and
        /// by DescribeError for InvalidDataException.
        /// </summary>
        const string MsgCorrupt = "O instalador está corrompido. Baixe-o novamente.";
        const string MsgInvalidDir = "Pasta de instalação inválida.";
        const string MsgReplace = "Não foi possível substituir os arquivos. Feche o DraneMex e tente novamente.";
        const string MsgNeedsInstall = "Este arquivo só atualiza um DraneMex já instalado. Baixe o instalador em downloads.example.";

        readonly SetupOptions options;
        readonly IInstallReporter reporter;
        /// <summary>
        /// Stopwatch timestamp of the last progress event; it starts at zero and is updated by
        /// every report that goes through.
        /// </summary>
        long lastReportTicks;

        public InstallJob(SetupOptions options, IInstallReporter reporter)
        {
            this.options = options;
            this.reporter = reporter;
        }

        public void Run()
        {
            // Phases run Preparing, Installing, CreatingShortcuts when shortcuts are created, then
            // Launching or Done. Progress climbs from 0 to 0.94 during extraction, then steps to
            // 0.95, 0.97, 0.99 and 1.
            var total = Stopwatch.StartNew();
            string dir = options.InstallDir;
            Log.Write("Instalando {0} em \"{1}\".", "2.1.18", dir);

            reporter.OnPhase(InstallPhase.Preparing, false);
            ValidateTarget(dir);

            // A folder that already holds an install is updated in place.
            bool update = Directory.Exists(dir) && HasEntries(dir);
            // Refusing here, before anything is written, keeps a folder of unrelated files from
            // being renamed aside and deleted by Swap.
            if (update && !InstallDirs.IsSafeToDelete(dir))
            {
                Log.Write("\"{0}\" tem arquivos e não é uma instalação do DraneMex.", dir);
                throw new InstallException(
                    "A pasta de instalação já contém outros arquivos.");
            }
            if (update)
            {
                Log.Write("Instalação existente encontrada: atualizando.");
            }

            // Clears the sibling leftovers that InstallDirs.LeftoverSiblings reports before a new
            // staging name is picked, but only those accepted as safe to delete.
            RemoveStaleLeftovers(dir);

            // Staging shares the target's parent, so Swap can finish with a plain directory
            // rename. If the ".new" name is held by something that cannot be removed, a suffixed
            // name is used.
            string staging = PickFreeSibling(dir + ".new");
            long size;
            bool moved = false;
            try
            {
                using (var payload = OpenResource(PayloadResource))
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Read, false))
                {
                    long extractBytes = 0;
                    foreach (var e in zip.Entries)
                    {
                        // The sum of uncompressed sizes marks 100% of extraction progress and is
                        // the basis for the space check.
                        extractBytes += e.Length;
                    }
                    Log.Write("Pacote: {0} entradas, {1} bytes.", zip.Entries.Count, extractBytes);

                    // Asks for 15% more than the unpacked size. Example: a 100 MB payload needs
                    // 115 MB free.
                    EnsureFreeSpace(dir, (long)(extractBytes * 1.15));

                    reporter.OnPhase(InstallPhase.Installing, update);
                    Report(0, true);
                    Directory.CreateDirectory(staging);
                    // The marker is written before any payload file, so a staging folder left
                    // half-extracted already carries it.
                    InstallDirs.WriteMarker(staging, "2.1.18");
                    Extract(zip, staging, extractBytes, 0);
                    WriteUninstaller(staging);
                    // Measured after the uninstaller is written, so the size later passed to the
                    // uninstall entry includes the marker and the uninstaller.
                    size = TreeSize(staging);
                }
                Report(0.95, true);

                // This is the last cancellation point: nothing in Run checks CancelRequested after
                // OnCommit, so the swap and the later steps either finish or fail.
                ThrowIfCanceled();
                reporter.OnCommit();

                if (Directory.Exists(dir))
                {
                    // Processes running from the old folder are closed within up to 15 s, then up
                    // to 3 s more is given for them to exit. If any remain, the job stops before
                    // the old tree is touched.
                    int stopped = Processes.KillUnder(dir, 15000);
                    if (stopped > 0)
                    {
                        Log.Write("{0} processo(s) do DraneMex encerrado(s).", stopped);
                    }
                    if (!WaitNoProcessesUnder(dir, 3000))
                    {
                        throw new InstallException(MsgReplace);
                    }
                }

                Swap(dir, staging);
                // Set only after Swap returns, once staging has become dir and must no longer be
                // cleaned up by the finally block.
                moved = true;
            }
            finally
            {
                if (!moved)
                {
                    // The in-use copy lives under dir and was never touched.
                    TryRemoveLeftover(staging);
                }
            }

            Report(AfterSwap, true);

            string exe = Path.Combine(dir, "SolmeTix.exe");
            // Checks that the payload delivered the executable at the top of the folder; its
            // absence is reported as a corrupt installer.
            if (!File.Exists(exe))
            {
                Log.Write("\"{0}\" não existe após a instalação.", exe);
                throw new InstallException(MsgCorrupt);
            }

            // Parse forces NoShortcuts on for --updated runs, so automatic updates go to the
            // else-if branch. A plain install over an existing folder takes this branch with
            // update set.
            if (!options.NoShortcuts)
            {
                reporter.OnPhase(InstallPhase.CreatingShortcuts, update);
                CreateShortcut(Product.StartMenuShortcutPath, exe, dir);
                // On an update, a Desktop link the user deleted stays deleted, while the Start
                // Menu link is recreated each time this branch runs. Example: a fresh install
                // creates both links, and an update with no Desktop link creates only the Start
                // Menu one.
                if (!update || File.Exists(Product.DesktopShortcutPath))
                {
                    CreateShortcut(Product.DesktopShortcutPath, exe, dir);
                }
                else
                {
                    Log.Write("Atalho da Área de Trabalho foi removido pelo usuário; não recriado.");
                }
            }
            else if (update)
            {
                // On updates the existing links that point into the install are rewritten.
                var touched = new List<string>();
                // Only links that Shortcuts.PointsInto reports as targeting the install folder are
                // rewritten; no new link is created here.
                foreach (string lnk in new[] { Product.StartMenuShortcutPath, Product.DesktopShortcutPath })
                {
                    if (Shortcuts.PointsInto(lnk, dir))
                    {
                        CreateShortcut(lnk, exe, dir);
                        touched.Add(lnk);
                    }
                }
                if (touched.Count > 0)
                {
                    // NotifyShell runs only when at least one link was rewritten, and the
                    // executable is appended to the paths it receives.
                    touched.Add(exe);
                    Shortcuts.NotifyShell(touched.ToArray());
                }
            }
            Report(AfterShortcuts, true);

            if (!options.NoRegistry)
            {
                try
                {
                    // Records the install folder, the version string and the tree size measured on
                    // the staging folder.
                    UninstallEntry.Write(dir, "2.1.18", size);
                    Log.Write("Desinstalador registrado.");
                }
                catch (Exception ex)
                {
                    // A missing Programs list entry must never abort an otherwise good install.
                    Log.Write("Falha ao registrar o desinstalador: {0}", ex);
                }
            }
            Report(1, true);

            Log.Write("Instalação concluída em {0:0.0} s.", total.Elapsed.TotalSeconds);

            // With NoLaunch the job ends on the Done phase. Otherwise Launching is the last phase
            // reported, and a launch failure surfaces as an exception after the install has
            // completed.
            if (options.NoLaunch)
            {
                reporter.OnPhase(InstallPhase.Done, update);
                return;
            }
            reporter.OnPhase(InstallPhase.Launching, update);
            Launch(exe, dir);
        }

        /// <summary>
        /// Maps known failures to short messages for the user.  Full detail stays in the log.
        /// </summary>
        public static string DescribeError(Exception ex)
        {
            // The checks run from most specific to most general, and InstallException comes first
            // because its message is already written for the user. Anything unmatched, including
            // OperationCanceledException from a cancel, gets the generic message.
            if (ex is InstallException)
            {
                return ex.Message;
            }
            if (ex is UnauthorizedAccessException)
            {
                return "Sem permissão para gravar na pasta de instalação.";
            }
            if (ex is PathTooLongException)
            {
                return "O caminho da pasta de instalação é longo demais.";
            }
            if (ex is InvalidDataException)
            {
                return MsgCorrupt;
            }
            var io = ex as IOException;
            if (io != null)
            {
                // The low 16 bits of the HResult hold the Windows error code. Example: HResult
                // 0x80070070 masks to 0x70, which is 112, and selects the disk-space message.
                int win = io.HResult & 0xFFFF;
                if (win == 112 || win == 39)
                {
                    return "Espaço em disco insuficiente.";
                }
                if (win == 32 || win == 33)
                {
                    return "Arquivos em uso. Feche o DraneMex e tente novamente.";
                }
            }
            return "Não foi possível concluir a instalação.";
        }

        void ThrowIfCanceled()
        {
            // Called before each file and each buffer during extraction, and once before commit.
            // The exception leaves Run through its finally block, which removes the staging
            // folder.
            if (reporter.CancelRequested)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>Raises progress at most ~30 times a second; events are forced through.</summary>
        void Report(double fraction, bool force)
        {
            // An unforced report is dropped when less than a thirtieth of a second has passed
            // since the previous one. Forced reports always go through and restart that interval,
            // and the value is clamped to [0, 1].
            long now = Stopwatch.GetTimestamp();
            if (!force && now - lastReportTicks < Stopwatch.Frequency / 30)
            {
                return;
            }
            lastReportTicks = now;
            reporter.OnProgress(Math.Max(0, Math.Min(1, fraction)));
        }

        /// <summary>Rejects folders that would swallow unrelated files.</summary>
        static void ValidateTarget(string dir)
        {
            // Rejects a path without a root and a drive root itself. Example: "D:\" has root
            // "D:\", both trim to "D:", and the install is refused.
            string root = Path.GetPathRoot(dir);
            if (string.IsNullOrEmpty(root) ||
                string.Equals(root.TrimEnd('\\', '/'), dir.TrimEnd('\\', '/'),
                              StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Pasta de instalação é a raiz de um disco: \"{0}\".", dir);
                throw new InstallException(MsgInvalidDir);
            }

            // A file with the target's name cannot be replaced by the folder rename, so it is
            // refused up front with its own message.
            if (File.Exists(dir))
            {
                Log.Write("Já existe um arquivo em \"{0}\".", dir);
                throw new InstallException("Já existe um arquivo com o nome da pasta de instalação.");
            }

            // Refuses a target that is one of these folders or an ancestor of one, while their
            // subfolders stay allowed. Example: with a profile at "C:\Users\x", "C:\Users" is
            // refused but "C:\Users\x\AppData\Local\App" passes.
            foreach (string folder in ProtectedFolders())
            {
                if (IsSameOrAncestor(dir, folder))
                {
                    Log.Write("Pasta de instalação \"{0}\" é (ou contém) \"{1}\".", dir, folder);
                    throw new InstallException(MsgInvalidDir);
                }
            }
        }

        static IEnumerable<string> ProtectedFolders()
        {
            var folders = new[]
            {
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.StartMenu,
                Environment.SpecialFolder.Startup,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.System,
            };
            // A special folder that throws or resolves to an empty string is skipped, so it blocks
            // nothing.
            foreach (var sf in folders)
            {
                string p = null;
                try
                {
                    p = Environment.GetFolderPath(sf);
                }
                catch (Exception)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(p))
                {
                    yield return p;
                }
            }
            // The temp folder is added whatever the special folders return. The parent of the
            // default install folder is added too, but only when it is non-empty.
            yield return Path.GetTempPath();
            string parent = Path.GetDirectoryName(Product.DefaultInstallDir);
            if (!string.IsNullOrEmpty(parent))
            {
                // The parent of the default folder: only its children are valid targets.
                yield return parent;
            }
        }

        /// <summary>True when <paramref name="candidate"/> is the folder itself or an ancestor of it.</summary>
        static bool IsSameOrAncestor(string candidate, string folder)
        {
            try
            {
                // The trailing separator stops C:\Foo from matching C:\FooBar as an ancestor.
                string c = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Tests whether folder lies at or under candidate. Example: candidate "C:\Users"
                // and folder "C:\Users\x" become "C:\Users\" and "C:\Users\x\", a prefix match. A
                // path that fails to resolve returns false and blocks nothing.
                return f.StartsWith(c, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the drive that will hold the staging and target folders with
        /// <c>GetDiskFreeSpaceEx</c>; when that fails the check is skipped.
        /// </summary>
        static void EnsureFreeSpace(string dir, long needed)
        {
            // The target usually does not exist yet, so the probe climbs to the nearest existing
            // ancestor. Example: for "C:\Apps\New\Tool" with only "C:\Apps" present, the probe
            // becomes "C:\Apps".
            string probe = dir;
            while (!string.IsNullOrEmpty(probe) && !Directory.Exists(probe))
            {
                probe = Path.GetDirectoryName(probe);
            }
            if (string.IsNullOrEmpty(probe))
            {
                Log.Write("Não foi possível verificar o espaço livre (nenhuma pasta existente em \"{0}\").", dir);
                return;
            }

            ulong free;
            try
            {
                ulong totalBytes, totalFreeBytes;
                // The probe is given exactly one trailing backslash, so "C:\" stays "C:\" and
                // "C:\Apps" becomes "C:\Apps\". A failed call or marshalling error skips the check
                // instead of blocking the install.
                if (!SetupNative.GetDiskFreeSpaceEx(probe.TrimEnd('\\') + "\\", out free, out totalBytes, out totalFreeBytes))
                {
                    Log.Write("GetDiskFreeSpaceEx falhou ({0}); seguindo sem verificar.", Marshal.GetLastWin32Error());
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível verificar o espaço livre: {0}", ex.Message);
                return;
            }

            Log.Write("Espaço livre: {0} bytes; necessário: {1} bytes.", free, needed);
            // Negative values are clamped to zero before the unsigned cast. The message rounds up
            // to whole megabytes: 120,586,240 bytes shows as 115 MB.
            if (free < (ulong)Math.Max(0, needed))
            {
                long mb = (long)Math.Ceiling(needed / (1024.0 * 1024.0));
                throw new InstallException(string.Format(
                    "Espaço em disco insuficiente (são necessários {0} MB).", mb));
            }
        }

        /// <summary>
        /// Extracts every entry, limiting progress to the [<paramref name="from"/>, ExtractShare] range.
        /// Directory entries are created as folders.
        /// </summary>
        void Extract(ZipArchive zip, string staging, long total, double from)
        {
            // The root ends in exactly one separator, so the prefix test below also rejects
            // sibling names such as "C:\App.new2" when the root is "C:\App.new\".
            string root = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var buffer = new byte[256 * 1024];
            long done = 0;
            int files = 0;

            foreach (var entry in zip.Entries)
            {
                string name = entry.FullName;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                // A name ending in a slash marks a folder entry. Slashes become backslashes and
                // trailing ones are dropped, so a name made only of slashes is skipped.
                bool isDir = name.EndsWith("/") || name.EndsWith("\\");
                string rel = name.Replace('/', '\\').TrimEnd('\\');
                if (rel.Length == 0)
                {
                    continue;
                }

                string path;
                try
                {
                    // Path.Combine returns a rooted entry name such as "C:\x.dll" unchanged, and
                    // that path then fails the prefix test like an escaping relative one. A name
                    // that GetFullPath rejects is reported as a corrupt installer.
                    path = Path.GetFullPath(Path.Combine(root, rel));
                }
                catch (Exception ex)
                {
                    Log.Write("Entrada inválida no pacote \"{0}\": {1}", name, ex.Message);
                    throw new InstallException(MsgCorrupt);
                }
                // GetFullPath already resolves "..", so this catches traversal attempts.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("Entrada fora da pasta de destino no pacote: \"{0}\".", name);
                    throw new InstallException(MsgCorrupt);
                }

                if (isDir)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }

                // Cancellation is checked before each file and after every read, so a cancel takes
                // effect within one 256 KB buffer.
                ThrowIfCanceled();
                // Parent folders are created on demand because a file entry may come before its
                // folder's entry, or without one.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Stream input = entry.Open())
                using (var output = new FileStream(path, FileMode.Create, FileAccess.Write,
                                                   FileShare.None, 64 * 1024, FileOptions.SequentialScan))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ThrowIfCanceled();
                        output.Write(buffer, 0, read);
                        done += read;
                        // The guard avoids dividing by zero when the payload holds only empty
                        // files. Example with from at 0: 50 MB done of 200 MB reports 0.94 × 0.25
                        // = 0.235.
                        if (total > 0)
                        {
                            Report(from + (ExtractShare - from) * done / total, false);
                        }
                    }
                }
                try
                {
                    // Copies the entry's modification time onto the extracted file; any failure is
                    // ignored.
                    File.SetLastWriteTimeUtc(path, entry.LastWriteTime.UtcDateTime);
                }
                catch (Exception)
                {
                    // Timestamps are cosmetic.
                }
                files++;
            }

            // Forced so the bar reaches the extraction share even if the last chunk was throttled.
            // The file count leaves out folder entries.
            Report(ExtractShare, true);
            Log.Write("{0} arquivos extraídos ({1} bytes).", files, done);
        }

        static long TreeSize(string dir)
        {
            long total = 0;
            // A file whose length cannot be read is left out of the total, while an error while
            // listing the folders propagates.
            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(f).Length;
                }
                catch (Exception)
                {
                }
            }
            return total;
        }

        /// <summary>
        /// Writes the embedded uninstaller into the staging folder, replacing any existing
        /// file, and returns its size.
        /// </summary>
        static long WriteUninstaller(string staging)
        {
            // FileMode.Create replaces a same-named file from the payload. The returned size is
            // the output length after the copy.
            string dest = Path.Combine(staging, "Desinstalar DraneMex.exe");
            using (Stream input = OpenResource(UninstallerResource))
            using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output, 80 * 1024);
                return output.Length;
            }
        }

        /// <summary>
        /// Puts <paramref name="staging"/> in place of <paramref name="dir"/>: the old tree is
        /// renamed to an escape name first and removed afterwards; when the swap fails it is
        /// moved back.
        /// </summary>
        static void Swap(string dir, string staging)
        {
            // An empty target is simply deleted. A non-empty one is renamed to a free ".old"
            // sibling, with processes under it closed between retries, so the target name is free
            // for the staging rename.
            string escape = null;
            if (Directory.Exists(dir))
            {
                if (HasEntries(dir))
                {
                    escape = PickFreeSibling(dir + ".old");
                    MoveDir(dir, escape, true);
                }
                else
                {
                    Directory.Delete(dir, false);
                }
            }

            try
            {
                // If this rename fails, the old tree is moved back under its original name and the
                // original exception is rethrown. If even that restore fails, the old files stay
                // in the escape folder and only the log says where.
                MoveDir(staging, dir, false);
            }
            catch (Exception)
            {
                if (escape != null)
                {
                    try
                    {
                        MoveDir(escape, dir, false);
                        Log.Write("Instalação anterior restaurada.");
                    }
                    catch (Exception rex)
                    {
                        Log.Write("Falha ao restaurar a instalação anterior de \"{0}\": {1}", escape, rex.Message);
                    }
                }
                throw;
            }

            Log.Write("Pastas trocadas.");

            // The old tree is deleted only after the new one is in place. If deletion fails, the
            // escape folder stays on disk and the install still succeeds.
            if (escape != null)
            {
                try
                {
                    InstallDirs.DeleteTree(escape, 3);
                }
                catch (Exception ex)
                {
                    // A locked file inside the escaped folder is not a reason to fail.
                    Log.Write("Não foi possível apagar \"{0}\" agora: {1}", escape, ex.Message);
                }
            }
        }

        /// <summary>
        /// Waits until no process runs from under <paramref name="dir"/>, for at most
        /// <paramref name="timeoutMs"/> milliseconds.
        /// </summary>
        static bool WaitNoProcessesUnder(string dir, int timeoutMs)
        {
            // Polls every 250 ms, which is about a dozen checks within the 3 s budget from Run.
            // Returns true at once when nothing runs from the folder.
            var sw = Stopwatch.StartNew();
            while (Processes.CountUnder(dir) > 0)
            {
                if (sw.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>
        /// Directory.Move with retries.  With <paramref name="killOnRetry"/> the processes
        /// holding files under <paramref name="from"/> are closed between attempts.
        /// </summary>
        static void MoveDir(string from, string to, bool killOnRetry)
        {
            Exception last = null;
            // Makes up to eight attempts, pausing 150 ms times the attempt number, 5.4 s of pauses
            // in total. Only IOException and UnauthorizedAccessException are retried, and the last
            // error becomes the inner exception of the final InstallException.
            for (int attempt = 1; attempt <= 8; attempt++)
            {
                try
                {
                    Directory.Move(from, to);
                    return;
                }
                catch (IOException ex)
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }

                Log.Write("Mover \"{0}\" -> \"{1}\" falhou (tentativa {2}): {3}", from, to, attempt, last.Message);
                // Only the move of the old tree aside passes true; the staging and restore moves
                // do not close any processes.
                if (killOnRetry)
                {
                    try
                    {
                        Processes.KillUnder(from, 3000);
                    }
                    catch (Exception)
                    {
                    }
                }
                System.Threading.Thread.Sleep(150 * attempt);
            }
            throw new InstallException(MsgReplace, last);
        }

        /// <summary>
        /// <paramref name="preferred"/> when free, otherwise the same name with a short unique
        /// suffix.
        /// </summary>
        static string PickFreeSibling(string preferred)
        {
            // TryRemoveLeftover is true when the name is free or was freed. Example fallback:
            // "C:\App.new" becomes "C:\App.new-" plus the first eight hex digits of a new GUID.
            if (TryRemoveLeftover(preferred))
            {
                return preferred;
            }
            string fallback = preferred + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Log.Write("Usando \"{0}\" no lugar de \"{1}\".", fallback, preferred);
            return fallback;
        }

        static void RemoveStaleLeftovers(string dir)
        {
            // Each sibling must first pass IsSafeToDelete, and TryRemoveLeftover then applies its
            // own IsOurInstall check. Failures are only logged.
            foreach (string leftover in InstallDirs.LeftoverSiblings(dir))
            {
                if (InstallDirs.IsSafeToDelete(leftover))
                {
                    TryRemoveLeftover(leftover);
                }
            }
        }

        /// <summary>
        /// True when <paramref name="path"/> is gone or was removed; never removes a folder
        /// that was not created by an installer.
        /// </summary>
        static bool TryRemoveLeftover(string path)
        {
            try
            {
                // A file at the path is never deleted and makes the name count as occupied. Empty
                // folders are deleted outright; non-empty ones only when IsOurInstall accepts
                // them, after processes running from them are closed.
                if (File.Exists(path))
                {
                    return false;
                }
                if (!Directory.Exists(path))
                {
                    return true;
                }
                if (!HasEntries(path))
                {
                    Directory.Delete(path, false);
                    return true;
                }
                if (!InstallDirs.IsOurInstall(path))
                {
                    Log.Write("\"{0}\" existe e não é do DraneMex; mantida.", path);
                    return false;
                }
                Processes.KillUnder(path, 5000);
                InstallDirs.DeleteTree(path, 4);
                Log.Write("Sobra removida: \"{0}\".", path);
                // Success means the folder is actually gone after DeleteTree. Any exception along
                // the way yields false.
                return !Directory.Exists(path);
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível remover \"{0}\": {1}", path, ex.Message);
                return false;
            }
        }

        static void CreateShortcut(string lnk, string exe, string dir)
        {
            try
            {
                // The link's parent folder is created first. Any failure is logged and swallowed,
                // so a shortcut never aborts the install.
                string folder = Path.GetDirectoryName(lnk);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                Shortcuts.Create(
                    lnk,                     // LNK_PATH
                    exe,                     // TARGET_PATH
                    dir,                     // WORKING_DIR
                    exe,                     // ICON_PATH
                    "DraneMex",             // APP_NAME
                    "com.dranemex.app");    // APP_USER_MODEL_ID
                Log.Write("Atalho criado: \"{0}\".", lnk);
            }
            catch (Exception ex)
            {
                Log.Write("Falha ao criar o atalho \"{0}\": {1}", lnk, ex);
            }
        }

        static void Launch(string exe, string dir)
        {
            // Shell execution is what can raise the UAC prompt handled below. The process handle
            // is disposed right away, without waiting for the app.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = dir,
            };
            try
            {
                using (var p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        Log.Write("DraneMex aberto.");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A declined prompt is not an error. Any other Win32 failure becomes an
                // InstallException although the files are already in place, and exceptions of
                // other types propagate unchanged.
                if (ex.NativeErrorCode == 1223)
                {
                    // 1223 is ERROR_CANCELLED: the user declined the UAC prompt.
                    Log.Write("Abertura cancelada pelo usuário no UAC.");
                    return;
                }
                Log.Write("Falha ao abrir o DraneMex: {0}", ex);
                throw new InstallException("Instalado, mas não foi possível abrir o DraneMex.", ex);
            }
        }

        static Stream OpenResource(string name)
        {
            // Looks up the resource in the running assembly by exact name; null means it is not
            // embedded.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null)
            {
                Log.Write("Recurso \"{0}\" ausente no instalador.", name);
                throw new InstallException(MsgCorrupt);
            }
            return s;
        }

        internal static bool HasEntries(string dir)
        {
            // Stops at the first entry instead of listing the whole folder. It throws for a
            // missing folder, which is why each caller checks Directory.Exists first.
            using (var e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
            {
                return e.MoveNext();
            }
        }
    }
}
