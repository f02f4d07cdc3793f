using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DraneMex
{
    /// <summary>
    /// Entrada em "Programas e Recursos" (HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\DraneMex).
    /// Guarda a pasta de instalação e o comando de desinstalação.
    /// </summary>
    internal static class UninstallEntry
    {
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DraneMex";
        private const string UninstallerExe = "Desinstalar DraneMex.exe";
        private const string ProductName = "DraneMex";
        private const string ProductExe = "SolmeTix.exe";

        /// <summary>Grava a entrada apontando para os arquivos que já estão em disco.</summary>
        public static void Write(string installDir, string version, long estimatedSizeBytes)
        {
            // If the path cannot be normalized, the raw path is stored as given.
            string dir = CommonPaths.Normalize(installDir) ?? installDir;
            string uninstaller = Path.Combine(dir, UninstallerExe);
            // The size is stored in KB, rounded down. For example, 5,000,000 bytes becomes 4882.
            long sizeKb = Math.Max(0L, estimatedSizeBytes / 1024L);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                if (key == null) throw new IOException("Não foi possível criar HKCU\\" + UninstallKey);
                key.SetValue("DisplayName", ProductName, RegistryValueKind.String);
                key.SetValue("DisplayVersion", version ?? "", RegistryValueKind.String);
                key.SetValue("Publisher", ProductName, RegistryValueKind.String);
                key.SetValue("DisplayIcon", Path.Combine(dir, ProductExe) + ",0", RegistryValueKind.String);
                key.SetValue("InstallLocation", dir, RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + uninstaller + "\"", RegistryValueKind.String);
                // This quiet command passes --silent to the uninstaller at the path stored above.
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --silent", RegistryValueKind.String);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is capped at int.MaxValue because a DWord value takes an int.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegistryValueKind.String);
                key.SetValue("URLInfoAbout", "https://dranemex.example", RegistryValueKind.String);
            }
            Log.Write("Entrada de desinstalação gravada: {0}", dir);
        }

        /// <summary>
        /// Pasta de instalação registrada para o usuário atual, ou null se não há entrada
        /// ou ela não tem pasta.
        /// </summary>
        public static string ReadInstallLocation()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    if (key == null) return null;
                    string value = key.GetValue("InstallLocation") as string;
                    // Surrounding spaces and quotes are stripped, so a value stored as "\"C:\\x\""
                    // is read back as C:\x.
                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Trim('"');
                }
            }
            catch (Exception e)
            {
                Log.Write("Falha ao ler a entrada de desinstalação: {0}", e.Message);
                return null;
            }
        }

        public static void Remove()
        {
            try
            {
                // Passing false means a key that is already missing is not an error. Any other
                // failure is only logged.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                Log.Write("Entrada de desinstalação removida.");
            }
            catch (Exception e)
            {
                Log.Write("Falha ao remover a entrada de desinstalação: {0}", e.Message);
            }
        }
    }

    /// <summary>
    /// Limpeza, na desinstalação, do que o programa deixou fora da pasta: os protocolos
    /// dranemex:// e solmetix://, as entradas de inicialização automática e a tarefa
    /// agendada.
    ///
    /// Tudo aqui confere o destino antes de apagar: só removemos o que aponta para dentro
    /// da pasta de instalação, pois a entrada pode ser de outra instalação ou programa.
    /// </summary>
    internal static class Cleanup
    {
        // Esquemas de URL do programa: o atual e o antigo.
        private static readonly string[] Protocols = { "dranemex", "solmetix" };
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string TaskName = "DraneMexAutoStart";

        public static void RemoveProtocolHandlerIfOurs(string installDir)
        {
            // A protected folder would contain other programs' executables, so cleaning against it
            // could remove entries that belong to them.
            if (InstallDirs.IsProtected(installDir))
            {
                Log.Write("Limpeza do protocolo recusada: pasta protegida {0}", installDir);
                return;
            }
            // Os dois nomes: além do atual, ainda atende o antigo.
            foreach (string protocol in Protocols) RemoveProtocol(protocol, installDir);
        }

        private static void RemoveProtocol(string protocol, string installDir)
        {
            string schemeKey = "Software\\Classes\\" + protocol;
            try
            {
                string value = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(schemeKey + "\\shell\\open\\command"))
                {
                    if (key != null) value = key.GetValue(null) as string;
                }
                // If there is no open command, the scheme is left alone, since nothing shows it
                // belongs to this install.
                if (value == null) return;
                string exe = CommonPaths.ExtractExePath(value);
                if (exe == null || !CommonPaths.IsInside(exe, installDir))
                {
                    Log.Write("Protocolo {0}:// pertence a outro programa ({1}); mantido.", protocol, value);
                    return;
                }
                // The whole scheme key is removed, but only after its command was confirmed to
                // point inside the install folder.
                Registry.CurrentUser.DeleteSubKeyTree(schemeKey, false);
                Log.Write("Protocolo {0}:// removido.", protocol);
            }
            catch (Exception e)
            {
                Log.Write("Falha ao remover o protocolo {0}://: {1}", protocol, e.Message);
            }
        }

        public static void RemoveRunEntriesPointingInto(string installDir)
        {
            try
            {
                if (InstallDirs.IsProtected(installDir))
                {
                    Log.Write("Limpeza do Run recusada: pasta protegida {0}", installDir);
                    return;
                }
                var removed = new List<string>();
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (run == null) return;
                    foreach (string name in run.GetValueNames())
                    {
                        string data = run.GetValue(name) as string;
                        string exe = CommonPaths.ExtractExePath(data);
                        if (exe != null && CommonPaths.IsInside(exe, installDir))
                        {
                            // Deleting values while looping is safe here because GetValueNames
                            // returned a copy of the names up front.
                            run.DeleteValue(name, false);
                            removed.Add(name);
                            Log.Write("Inicialização automática removida: {0} = {1}", name, data);
                        }
                    }
                }
                if (removed.Count == 0) return;

                using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(StartupApprovedKey, true))
                {
                    if (approved == null) return;
                    // Only names removed from Run are cleared here, so the enabled or disabled
                    // state of other programs is kept.
                    foreach (string name in removed) approved.DeleteValue(name, false);
                }
            }
            catch (Exception e)
            {
                Log.Write("Falha ao limpar a inicialização automática: {0}", e.Message);
            }
        }

        /// <summary>
        /// Apaga a tarefa "iniciar com o Windows" se ela apontar para dentro da pasta de
        /// instalação. Usa o Agendador de Tarefas por late binding.
        /// </summary>
        public static void RemoveAutoStartTaskIfOurs(string installDir)
        {
            object service = null;
            try
            {
                if (InstallDirs.IsProtected(installDir))
                {
                    Log.Write("Limpeza da tarefa agendada recusada: pasta protegida {0}", installDir);
                    return;
                }
                object folder;
                string target = AutoStartTaskTarget(TaskName, out service, out folder);
                // A null folder means the task is missing or the Scheduler is unavailable, so
                // there is nothing to do.
                if (folder == null) return;
                if (target == null || !CommonPaths.IsInside(target, installDir))
                {
                    Log.Write("Tarefa agendada {0} aponta para outro lugar ({1}); mantida.", TaskName, target);
                    return;
                }
                Com(folder, "DeleteTask", BindingFlags.InvokeMethod, TaskName, 0);
                Log.Write("Tarefa agendada {0} removida.", TaskName);
            }
            catch (Exception e)
            {
                var reflection = e as TargetInvocationException;
                // Late-bound calls wrap COM errors in TargetInvocationException, so the inner
                // message is the one logged.
                Exception inner = reflection != null && reflection.InnerException != null ? reflection.InnerException : e;
                Log.Write("Falha ao remover a tarefa agendada {0}: {1}", TaskName, inner.Message);
            }
            finally
            {
                // Only the service is released. The folder and task objects are left to the
                // runtime.
                if (service != null && Marshal.IsComObject(service)) Marshal.FinalReleaseComObject(service);
            }
        }

        /// <summary>
        /// Procura a tarefa na raiz do Agendador, por late binding, e devolve o EXE da
        /// primeira ação de execução que tiver um caminho reconhecível.
        ///
        /// O parâmetro <paramref name="service"/> volta com o serviço criado, para o
        /// chamador liberar o objeto COM. O parâmetro <paramref name="folder"/> volta null
        /// quando a tarefa não existe, e volta preenchido com a pasta raiz quando a tarefa
        /// existe, para o chamador poder removê-la.
        /// </summary>
        internal static string AutoStartTaskTarget(string taskName, out object service, out object folder)
        {
            service = null; folder = null;
            Type type = Type.GetTypeFromProgID("Schedule.Service", false);
            if (type == null) return null;
            service = Activator.CreateInstance(type);
            Com(service, "Connect", BindingFlags.InvokeMethod);
            object root = Com(service, "GetFolder", BindingFlags.InvokeMethod, "\\");
            object task;
            try
            {
                task = Com(root, "GetTask", BindingFlags.InvokeMethod, taskName);
            }
            catch (TargetInvocationException e)
            {
                uint code = (uint)(e.InnerException != null ? e.InnerException.HResult : 0);
                // These two HRESULTs are treated as "task not found": the function returns with
                // folder still null. Any other error is rethrown.
                if (code == 0x80070002 || code == 0x80070003) return null;
                throw;
            }
            // The folder is set only once the task is known to exist, which is the signal the
            // caller relies on.
            folder = root;
            object actions = Com(Com(task, "Definition", BindingFlags.GetProperty), "Actions", BindingFlags.GetProperty);
            int count = Convert.ToInt32(Com(actions, "Count", BindingFlags.GetProperty), CultureInfo.InvariantCulture);
            // COM collections here are indexed from 1.
            for (int index = 1; index <= count; index++)
            {
                object action = Com(actions, "Item", BindingFlags.GetProperty, index);
                if (Convert.ToInt32(Com(action, "Type", BindingFlags.GetProperty), CultureInfo.InvariantCulture) != 0)
                    continue;   // só TASK_ACTION_EXEC.
                string exe = CommonPaths.ExtractExePath(Com(action, "Path", BindingFlags.GetProperty) as string);
                if (exe != null) return exe;
            }
            return null;
        }

        /// <summary>Chamada de membro em objeto COM por reflection (late binding).</summary>
        private static object Com(object target, string member, BindingFlags kind, params object[] args)
        {
            return target.GetType().InvokeMember(member, kind, null, target, args, CultureInfo.InvariantCulture);
        }
    }
}
