/*
 * Stops every process running from an application folder before its files are replaced, and starts
 * the application again afterwards. StopAllProcess asks GetRunningProcess, a WMI query filtered by
 * executable folder, for the current processes and works on them in rounds separated by
 * UpdateEnv.ProcessWaitTime. StartApplicationProcess builds the command line from the given
 * arguments plus two switches it adds when they are absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace GARMEREL.Update
{
    internal static class ProcessManager
    {
        /// <summary>
        /// Returns true only once a query finds no matching process. It returns false on
        /// cancellation, on processes that survive every round, or on an error outside a single
        /// process.
        /// </summary>
        public static bool StopAllProcess(string applicationPath)
        {
            // User has cancelled.
            if (UpdateEnv.IsCancelled)
            {
                return false;
            }

            UpdateEnv.UpdateProgress(Properties.Resources.StrWaitingApplications);

            try
            {
                // Repeat for 3 times to stop all running processes
                var retryCount = 3;

                // retryCount runs through 3, 2 and 1 for rounds that close windows and call Close,
                // and 0 for one round that calls Kill. After it drops to -1, any process still
                // found ends the method with false.
                while (true)
                {
                    var runningProcesses = GetRunningProcess(applicationPath);

                    // No more processes running.
                    if (runningProcesses == null || runningProcesses.Length == 0)
                    {
                        break;
                    }

                    // User has cancelled.
                    if (UpdateEnv.IsCancelled)
                    {
                        return false;
                    }

                    // Still running after being killed.
                    if (retryCount < 0)
                    {
                        UpdateLogger.WriteTrace("NÃO FOI POSSÍVEL PARAR OS PROCESSOS DA PASTA: " + applicationPath);
                        return false;
                    }

                    foreach (var process in runningProcesses)
                    {
                        // User has cancelled.
                        if (UpdateEnv.IsCancelled)
                        {
                            return false;
                        }

                        // Processes that exited between the query and this point are skipped.
                        if (!process.HasExited)
                        {
                            UpdateEnv.UpdateProgress(Properties.Resources.StrStoppingApplication + " '" + process.ProcessName + "'...");

                            try
                            {
                                // Close the process if has an opened window.
                                if (process.MainWindowHandle != IntPtr.Zero)
                                {
                                    // Process has an opened window. Tries to close it.
                                    process.CloseMainWindow();
                                }

                                if (retryCount > 0)
                                {
                                    UpdateLogger.WriteTrace("Invocando o Close do processo: " + process.ProcessName);
                                    process.Close();
                                }
                                else
                                {
                                    UpdateLogger.WriteTrace("FORÇANDO O KILL DO PROCESSO: " + process.ProcessName);
                                    process.Kill();
                                }
                            }
                            catch (Exception e)
                            {
                                UpdateLogger.WriteTrace("OCORREU UM ERRO PARANDO O PROCESSO: " + process.ProcessName);
                                UpdateLogger.WriteTrace($"{e.GetType()}: {e.Message}");
                            }
                        }
                    }

                    UpdateLogger.WriteTrace($"Aguardando PROCESSWAITTIME: {UpdateEnv.ProcessWaitTime}");
                    // Thread.Sleep takes milliseconds, so the default 5000 waits five seconds
                    // before the next query.
                    Thread.Sleep(UpdateEnv.ProcessWaitTime);

                    retryCount--;
                }
            }
            catch (Exception e)
            {
                // Errors here end the method with false, unlike errors on a single process, which
                // are logged while the round goes on.
                UpdateLogger.WriteTrace("OCORREU UM ERRO AO TENTAR PARAR OS APLICATIVOS!");
                UpdateLogger.WriteTrace($"{e.GetType()}: {e.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// With args ["X=1"] and alias "A", the command line becomes "X=1 ALIASFILTER=A
        /// canUpdateFastClientHash=true".
        /// </summary>
        public static void StartApplicationProcess(string applicationId, string[] applicationArgs)
        {
            var argsList = new List<string>();

            // Creates command line combining passed parameters.
            if (applicationArgs != null && applicationArgs.Any())
            {
                argsList.AddRange(applicationArgs);
            }

            string filtro = UpdateEnv.GetAliasName();
            // This is a substring match, so any argument containing "ALIASFILTER" anywhere stops
            // the alias from being added.
            bool existeFiltro = argsList.Any(x => x.Contains("ALIASFILTER"));
            if (!string.IsNullOrEmpty(filtro) && !existeFiltro)
            {
                argsList.Add("ALIASFILTER=" + filtro);
            }

            bool existeUpdateFastClientHash = argsList.Any(x => x.Contains("canUpdateFastClientHash"));
            if (!existeUpdateFastClientHash)
            {
                argsList.Add("canUpdateFastClientHash=true");
            }

            // Starts the application process.
            Process.Start(applicationId, string.Join(" ", argsList));
        }

        private static Process[] GetRunningProcess(string applicationPath)
        {
            UpdateLogger.WriteTrace("BUSCANDO PROCESSOS DA PASTA: " + applicationPath);

            // The trailing separator keeps "C:\App" from matching executables in "C:\App2".
            string appPath = applicationPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? applicationPath : applicationPath + Path.DirectorySeparatorChar;
            List<Process> result = new List<Process>();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, ProcessId, ExecutablePath, ExecutionState FROM Win32_Process WHERE ExecutionState != 7 AND ExecutablePath IS NOT NULL");

            foreach (ManagementBaseObject obj in searcher.Get())
            {
                try
                {
                    // The check below adds a separator to the process folder, so executables in
                    // the folder itself and in its subfolders match, ignoring case. The updater's
                    // own executable is excluded by name.
                    string processPath = Convert.ToString(obj["ExecutablePath"]);
                    string processName = Convert.ToString(obj["Name"]);

                    // Is it the same directory of passed path?
                    if ((Path.GetDirectoryName(processPath) + Path.DirectorySeparatorChar).StartsWith(appPath, StringComparison.InvariantCultureIgnoreCase) &&
                        string.Compare(processName, UpdateEnv.UpdateProgramName, true) != 0) // Ignore us (RM.Update.exe)
                    {
                        var processId = Convert.ToInt32(obj["ProcessId"]);
                        // GetProcessById throws if the process has already exited; the empty catch
                        // drops that entry and moves on to the rest.
                        result.Add(Process.GetProcessById(processId));
                    }
                }
                catch { }
            }

            UpdateLogger.WriteTrace($"ENCONTRADOS {result.Count} PROCESSOS NA PASTA.");

            return result.ToArray();
        }
    }
}
