using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DraneMex
{
    /// <summary>
    /// Salvaguardas para recursividade e limpeza de pastas.
    ///
    /// Tudo que vai ser apagado passa por aqui: a pasta de destino, suas irmãs (.new e
    /// .old durante a troca), os diretórios de sistema e o marcador que diz que a pasta é
    /// nossa. Preferimos recusar a agir a arriscar um apagamento recursivo sobre a pasta
    /// errada.
    /// </summary>
    internal static class InstallDirs
    {
        private const string MarkerFile = ".dranemex-install";
        private const string UninstallerExe = "Desinstalar DraneMex.exe";

        /// <summary>Verdadeiro se a pasta tem o marcador .dranemex-install.</summary>
        public static bool IsOurInstall(string dir)
        {
            try
            {
                string normalized = CommonPaths.Normalize(dir);
                return normalized != null
                    && Directory.Exists(normalized)
                    && File.Exists(Path.Combine(normalized, MarkerFile));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Verdadeiro se a pasta pode ser removida com segurança por nós: o caminho é
        /// válido, não é uma pasta protegida e traz o marcador.
        /// </summary>
        public static bool IsSafeToDelete(string dir)
        {
            // Three checks run in turn, each logging why it refused: invalid path, protected
            // folder, then missing marker. Only a folder passing all three is reported as
            // deletable.
            string normalized = CommonPaths.Normalize(dir);
            if (normalized == null)
            {
                Log.Write("Pasta inválida para remoção: {0}", dir);
                return false;
            }
            if (IsProtected(normalized))
            {
                Log.Write("Pasta protegida, não será apagada: {0}", normalized);
                return false;
            }
            if (!IsOurInstall(normalized))
            {
                Log.Write("Pasta sem o marcador {0}, não será apagada: {1}", MarkerFile, normalized);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verdadeiro se apagar este diretório seria perigoso: caminho inválido, raiz de
        /// disco ou diretório de usuário, de sistema ou de programas.
        ///
        /// Lista de caminhos: um diretório é protegido se for igual a um deles, ou se um
        /// deles estiver contido nele (ancestral). Ex.: o Desktop está contido em
        /// %USERPROFILE%, então a pasta do perfil inteiro fica protegida.
        /// </summary>
        internal static bool IsProtected(string dir)
        {
            string normalized = CommonPaths.Normalize(dir);
            // A null (invalid) path or a drive root is protected outright, before the folder list
            // is even built.
            if (normalized == null || CommonPaths.IsRoot(normalized)) return true;
            foreach (string folder in ProtectedFolders())
            {
                // The second test makes any ancestor of a listed folder protected too, so C:\Users
                // is refused because it contains the profile. Descendants are not covered: a
                // folder inside AppData\Local\Programs can still be deleted.
                if (CommonPaths.AreSame(normalized, folder) || CommonPaths.IsInside(folder, normalized))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pastas que nunca podem ser apagadas nem conter algo que apagamos inteiro:
        /// pastas especiais do Windows, variáveis de ambiente de sistema e as pastas
        /// padrão do programa em AppData\Roaming.
        /// </summary>
        private static List<string> ProtectedFolders()
        {
            // The list is rebuilt on every call, so it follows the current environment variables
            // and user. Duplicates are harmless because only membership matters.
            var list = new List<string>();
            Environment.SpecialFolder[] specials =
            {
                Environment.SpecialFolder.LocalApplicationData,    // AppData\Local
                Environment.SpecialFolder.ApplicationData,         // AppData\Roaming
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.Programs,                // Menu Iniciar\Programas do usuário
                Environment.SpecialFolder.StartMenu,               // Menu Iniciar do usuário
                Environment.SpecialFolder.Startup,                 // Inicializar do usuário
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles,
                Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.System,
                Environment.SpecialFolder.SystemX86,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.CommonDesktopDirectory,
                Environment.SpecialFolder.CommonStartMenu,
                Environment.SpecialFolder.CommonPrograms,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.CommonDocuments,
                Environment.SpecialFolder.Personal,
                Environment.SpecialFolder.MyMusic,
                Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolder.MyVideos,
                Environment.SpecialFolder.Favorites,
                Environment.SpecialFolder.Recent,
                Environment.SpecialFolder.SendTo,
                Environment.SpecialFolder.Templates,
                Environment.SpecialFolder.Fonts,
                Environment.SpecialFolder.InternetCache,
                Environment.SpecialFolder.Cookies,
                Environment.SpecialFolder.History
            };
            foreach (Environment.SpecialFolder special in specials)
            {
                // Each lookup is guarded on its own, so one folder that fails to resolve does not
                // drop the rest of the list.
                try { Add(list, Environment.GetFolderPath(special)); } catch (Exception) { }
            }

            string localAppData = Product.LocalAppData();
            Add(list, localAppData);
            // Programs and Temp under LocalAppData are listed explicitly so that the parent folder
            // of a default install can never be the target.
            Add(list, Path.Combine(localAppData, "Programs"));
            Add(list, Path.Combine(localAppData, "Temp"));
            Add(list, Path.GetTempPath());
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                Add(list, Path.Combine(profile, "Downloads"));
                Add(list, Path.Combine(profile, "Documents"));
                Add(list, Path.Combine(profile, "Desktop"));
            }

            string[] envFolders =
            {
                "SystemRoot", "windir", "USERPROFILE", "PUBLIC", "ProgramData",
                "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
                "OneDrive", "OneDriveConsumer", "OneDriveCommercial",
                "APPDATA", "LOCALAPPDATA", "TEMP", "TMP"
            };
            // Unset variables come back null and are skipped by Add, so a missing OneDrive
            // variable just adds nothing.
            foreach (string env in envFolders) Add(list, Environment.GetEnvironmentVariable(env));
            string drive = Environment.GetEnvironmentVariable("SystemDrive");
            // SystemDrive is a bare letter such as "C:". The backslash is added so it names the
            // drive root rather than the current directory on that drive.
            if (!string.IsNullOrEmpty(drive)) Add(list, drive + "\\");
            // Pastas do programa em AppData\Roaming (nome atual e antigo): nunca são apagadas.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(roaming))
            {
                Add(list, Path.Combine(roaming, "DraneMex"));
                Add(list, Path.Combine(roaming, "SolmeTix"));
            }
            return list;
        }

        private static void Add(List<string> list, string path)
        {
            // Null, empty or blank entries are dropped so they never reach the comparisons in
            // IsProtected.
            if (!string.IsNullOrWhiteSpace(path)) list.Add(path);
        }

        /// <summary>
        /// Remove a pasta inteira de nossa instalação. Recusa caminhos inválidos e pastas
        /// protegidas. Falhas de E/S ou de acesso (arquivo em uso) são tentadas de novo,
        /// com espera crescente, até <paramref name="retries"/> vezes; depois disso a
        /// falha é lançada como IOException.
        /// </summary>
        public static void DeleteTree(string dir, int retries)
        {
            string normalized = CommonPaths.Normalize(dir);
            if (normalized == null) throw new ArgumentException("Caminho inválido: " + dir);
            if (IsProtected(normalized))
                throw new InvalidOperationException("Recusado apagar pasta protegida: " + normalized);

            // This is total attempts, not retries. For example, retries = 3 gives 4 attempts, and
            // a negative value still gives 1.
            int attempts = Math.Max(1, retries + 1);
            // The wait doubles up to a 2000 ms cap: 100, 200, 400, 800, 1600, 2000, and so on.
            // With retries = 3, the total wait is at most 700 ms.
            int delayMs = 100;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // A folder that no longer exists counts as success, including when an earlier
                // attempt removed it but still reported an error.
                if (!Directory.Exists(normalized)) return;
                Exception first = null;
                DeleteRecursive(normalized, true, ref first);
                if (first == null && !Directory.Exists(normalized))
                {
                    Log.Write("Pasta removida: {0}", normalized);
                    return;
                }

                // A walk that recorded no error but left the folder behind is treated as a
                // transient IO failure, so it is retried as well.
                Exception error = first ?? new IOException("A pasta ainda existe: " + normalized);
                // Only IO and access errors are retried. Anything else, such as a bad path format,
                // fails on the first attempt.
                bool transient = error is IOException || error is UnauthorizedAccessException;
                if (!transient || attempt >= attempts)
                {
                    Log.Write("Falha ao remover {0}: {1}", normalized, error);
                    throw new IOException("Não foi possível remover " + normalized + ": " + error.Message, error);
                }
                Log.Write("Tentativa {0}/{1} de remover {2} falhou: {3}", attempt, attempts, normalized, error.Message);
                System.Threading.Thread.Sleep(delayMs);
                delayMs = Math.Min(delayMs * 2, 2000);
            }
        }

        private static void DeleteRecursive(string dir, bool isRoot, ref Exception first)
        {
            try
            {
                var info = new DirectoryInfo(dir);
                // Nunca entramos em junções/links: apagar o conteúdo de outro lugar seria desastre.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // A non-recursive delete on a reparse point removes the link itself and leaves
                    // its target untouched.
                    Directory.Delete(dir, false);
                    return;
                }

                // Na raiz nunca apagamos o marcador nem o desinstalador antes da hora: se a
                // remoção falhar no meio (arquivo em uso), o alvo ficaria sem marcador e a
                // próxima tentativa o recusaria. Guardamos os dois, apagamos o resto e só
                // então eles: instalação incompleta permanece reconhecida e podemos tentar
                // de novo.
                string markerPath = null;
                string uninstallerPath = null;

                foreach (string file in Directory.GetFiles(dir))
                {
                    if (isRoot)
                    {
                        string name = Path.GetFileName(file);
                        if (name.Equals(MarkerFile, StringComparison.OrdinalIgnoreCase))
                        {
                            markerPath = file;
                            continue;
                        }
                        if (name.Equals(UninstallerExe, StringComparison.OrdinalIgnoreCase))
                        {
                            uninstallerPath = file;
                            continue;
                        }
                    }
                    DeleteFile(file, ref first);
                }
                foreach (string sub in Directory.GetDirectories(dir))
                    DeleteRecursive(sub, false, ref first);
                // After any failure, the root keeps its marker and uninstaller and the folder
                // itself is left in place. The error goes up to DeleteTree for a retry.
                if (first != null) return;

                if (isRoot && (markerPath != null || uninstallerPath != null))
                {
                    // Se ainda sobrou algo além do marcador e do desinstalador, deixamos
                    // tudo e reportamos a falha — a instalação segue reconhecida e a
                    // próxima tentativa pode terminar a limpeza.
                    int keep = (markerPath == null ? 0 : 1) + (uninstallerPath == null ? 0 : 1);
                    // Entries are counted, not named: if anything besides the kept files remains,
                    // nothing more is deleted on this attempt.
                    if (Directory.GetFileSystemEntries(dir).Length != keep)
                    {
                        first = new IOException("A pasta ainda tem arquivos: " + dir);
                        return;
                    }
                    // The uninstaller goes before the marker, so if it is locked the marker stays
                    // and the folder is still recognized as ours.
                    if (uninstallerPath != null) DeleteFile(uninstallerPath, ref first);
                    if (first != null) return;
                    if (markerPath != null) DeleteFile(markerPath, ref first);
                    if (first != null) return;
                }

                // A read-only attribute on the directory can block Directory.Delete, so it is
                // cleared first.
                if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                    info.Attributes = info.Attributes & ~FileAttributes.ReadOnly;
                Directory.Delete(dir, false);
            }
            catch (Exception e)
            {
                // Only the first error is kept. Later ones are dropped, but the walk continues
                // through the other entries.
                if (first == null) first = e;
            }
        }

        /// <summary>
        /// Apaga um arquivo tirando antes os atributos (somente-leitura, oculto), que
        /// costumam barrar o apagamento no Windows.
        /// </summary>
        private static void DeleteFile(string file, ref Exception first)
        {
            try
            {
                // Setting the attributes to Normal replaces every flag, so read-only and hidden
                // are cleared together.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception e)
            {
                if (first == null) first = e;
            }
        }

        /// <summary>
        /// Pastas irmãs de <paramref name="dir"/> que sobraram de trocas anteriores
        /// (NAME.new, NAME.old, NAME.new-..., NAME.old-..., NAME.uninstall-...), sem
        /// incluir a própria pasta.
        /// </summary>
        public static List<string> LeftoverSiblings(string dir)
        {
            var list = new List<string>();
            try
            {
                string normalized = CommonPaths.Normalize(dir);
                if (normalized == null || CommonPaths.IsRoot(normalized)) return list;
                string parent = Path.GetDirectoryName(normalized);
                string name = Path.GetFileName(normalized);
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name) || !Directory.Exists(parent))
                    return list;
                foreach (string subDir in Directory.GetDirectories(parent))
                {
                    string other = Path.GetFileName(subDir);
                    // The name must be strictly longer than the install folder's name, so the
                    // install folder itself never matches.
                    if (other.Length <= name.Length) continue; // tem de estender o nome.
                    // Only entries whose suffix is one of the listed forms are returned. For
                    // example, for "DraneMex", "DraneMex.old-2" matches but "DraneMexX" does not.
                    if (!other.StartsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
                    string suffix = other.Substring(name.Length);
                    if (suffix.Equals(".new", StringComparison.OrdinalIgnoreCase)
                        || suffix.Equals(".old", StringComparison.OrdinalIgnoreCase)
                        || suffix.StartsWith(".new-", StringComparison.OrdinalIgnoreCase)
                        || suffix.StartsWith(".old-", StringComparison.OrdinalIgnoreCase)
                        || suffix.StartsWith(".uninstall-", StringComparison.OrdinalIgnoreCase))
                        list.Add(subDir);
                }
            }
            catch (Exception e)
            {
                // A failed scan returns whatever was collected up to that point, possibly an empty
                // list, and never throws.
                Log.Write("Falha ao procurar sobras de {0}: {1}", dir, e.Message);
            }
            return list;
        }

        /// <summary>Escreve o marcador da instalação (oculto).</summary>
        public static void WriteMarker(string dir, string version)
        {
            string path = Path.Combine(dir, MarkerFile);
            // An existing hidden or read-only marker could make the overwrite fail, so its
            // attributes are reset first.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            string body = "DraneMex\r\nversion=" + (version ?? "")
                + "\r\ninstalled=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                + "\r\n";
            // The marker is written as UTF-8 without a BOM.
            File.WriteAllText(path, body, new System.Text.UTF8Encoding(false));
            // Failing to hide the marker is ignored, because the marker has already been written
            // and that is what the checks need.
            try { File.SetAttributes(path, FileAttributes.Hidden); } catch (Exception) { }
        }
    }
}
