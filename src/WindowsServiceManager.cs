/*
 * Stops and restarts the Windows services whose executable lives inside the application folder, so
 * their files can be replaced. Services are found with a WMI query of Win32_Service, matched by
 * the directory of their image path, and wrapped in ServiceController objects that callers
 * dispose. StopAllServices stops each match and records its name in the static StoppedServices
 * list. RestartServices later starts only those recorded services and empties the list.
 * StartApplicationService starts a single named service, with arguments when any are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Threading;

namespace GARMEREL.Update
{
    internal static class WindowsServiceManager
    {
        #region stop/start services
        public static ServiceController[] GetRunningServices(string applicationPath)
        {
            String appPath = applicationPath;
            // The separator is appended so that a folder like C:\App does not match services under
            // C:\AppOld.
            if (!appPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
               appPath += Path.DirectorySeparatorChar.ToString();

            List<ServiceController> services = new List<ServiceController>();
            try
            {
                // Alterado para usar o WMI, pois o 'ServiceController' não carrega a lista dos subserviços ao carregar os serviços.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service");
                ManagementObjectCollection queryCollection = searcher.Get();
                foreach (ManagementObject service in queryCollection)
                {
                    String serviceName = Convert.ToString(service["Name"]);
                    try
                    {
                        String sPath = Convert.ToString(service["PathName"]);
                        // PathName may hold a quoted executable followed by arguments, and only
                        // the text between the first pair of quotes is kept. For example,
                        // "C:\App\svc.exe" -run becomes C:\App\svc.exe. Unquoted paths are used
                        // whole.
                        if (sPath.StartsWith("\""))
                        {
                            int iIndex = sPath.IndexOf("\"", 1);
                            if (iIndex >= 0)
                                sPath = sPath.Substring(1, iIndex - 1);
                        }                        
                        if (!String.IsNullOrEmpty(sPath))
                        {
                            String sDir = Path.GetDirectoryName(sPath);
                            String sFile = Path.GetFileName(sPath);
                            // Only the prefix is compared, ignoring case, so a service in any
                            // subfolder of the application folder also matches.
                            bool isinPath = (sDir + Path.DirectorySeparatorChar).StartsWith(appPath, StringComparison.CurrentCultureIgnoreCase);
                            if ((isinPath) && (string.Compare(sFile, UpdateEnv.UpdateProgramName, ignoreCase: true) != 0))
                            {
                                ServiceController SC = new ServiceController(serviceName);
                                // Only services that are not stopped are returned; stopped ones
                                // are disposed at once.
                                if (SC.Status != ServiceControllerStatus.Stopped)
                                {
                                    services.Add(SC);
                                }
                                else
                                {
                                    SC.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception serviceEx)
                    {
                        // An error on one service is logged and that service is skipped so the
                        // scan goes on. A failure of the whole query leaves the list empty or
                        // partly filled.
                        UpdateLogger.WriteTrace("OCORREU UM ERRO NA VERIFICAÇÃO DO SERVIÇO: " + serviceName);
                        UpdateLogger.WriteTrace(serviceEx.GetType() + ": " + serviceEx.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateLogger.WriteTrace("OCORREU UM ERRO NA VERIFICAÇÃO DOS SERVIÇOS ATIVOS.");
                UpdateLogger.WriteTrace(ex.GetType() + ": " + ex.Message);
            }

            return services.ToArray();
        }

        public static void RestartServices()
        {
            // Each recorded name is reopened fresh, and only a service that is currently Stopped
            // is started. A cancellation returns before the list is cleared.
            UpdateLogger.WriteTrace("REINICIANDO O SERVIÇOS... COUNT: " + StoppedServices.Count);
            foreach (String serviceName in StoppedServices)
            {
                if (UpdateEnv.IsCancelled)
                    return;

                try
                {
                    using (ServiceController SC = new ServiceController(serviceName))
                    {
                        if (SC.Status == ServiceControllerStatus.Stopped)
                        {
                            UpdateLogger.WriteTrace("REINICIANDO O SERVIÇO: " + serviceName);
                            SC.Start();
                        }
                    }
                }
                catch (Exception ex)
                {
                    UpdateLogger.WriteTrace("OCORREU UM REINIANDO O SERVIÇO: " + serviceName);
                    UpdateLogger.WriteTrace(ex.GetType() + ": " + ex.Message);
                }
            }
            StoppedServices.Clear();
        }

        /// <summary>
        /// Static and shared across calls. StopAllServices adds names without duplicates, and only
        /// RestartServices clears them.
        /// </summary>
        static List<String> StoppedServices = new List<string>();

        static void FreeServiceList(ServiceController[] serviceList)
        {
            foreach(ServiceController SC in serviceList)
            {
                SC.Dispose();
            }
        }

        public static bool StopAllServices(string applicationPath)
        {
            if (UpdateEnv.IsCancelled)
                return false;

            UpdateEnv.UpdateProgress(Properties.Resources.StrWaitingServices, 0, 0);
            try
            {
                var services = GetRunningServices(applicationPath);

                // When no matching service is running, there is nothing to stop and this counts as
                // success.
                if (services.Length == 0)
                    return true;

                // Libera os serviços, para que sejas carregados novamente. Assim os serviços aparecerão completos.
                FreeServiceList(services);

                // Pauses UpdateEnv.ProcessWaitTime milliseconds between the two scans, and a
                // cancellation during the pause abandons the update.
                Thread.Sleep(UpdateEnv.ProcessWaitTime);
                if (UpdateEnv.IsCancelled)
                    return false;

                // Atualiza a lista dos serviços ativos e completos (agora ira trazer os subserviços tambem, pois recarregou os serviços.
                services = GetRunningServices(applicationPath);

                if (services.Length == 0)
                    return true;

                try
                {
                    foreach (ServiceController SC in services)
                    {
                        if (UpdateEnv.IsCancelled)
                            return false;

                        // A service that stopped between the scan and this point skips Stop but
                        // still goes through the wait below.
                        if (SC.Status != ServiceControllerStatus.Stopped)
                        {
                            UpdateEnv.UpdateProgress(Properties.Resources.StrStoppingService + " '" + SC.DisplayName + "'...", 0, 0);
                            try
                            {
                                SC.Stop();
                                // A name is recorded only after Stop returns without throwing, so
                                // a service that refused to stop is not restarted later.
                                if (!StoppedServices.Contains(SC.ServiceName))
                                    StoppedServices.Add(SC.ServiceName);
                            }
                            catch (Exception serviceEx)
                            {
                                UpdateLogger.WriteTrace("OCORREU UM ERRO PARANDO O SERVIÇO: " + SC.DisplayName);
                                UpdateLogger.WriteTrace(serviceEx.GetType() + ": " + serviceEx.Message);
                            }
                        }
                        // Refresh reloads Status, because the controller otherwise keeps returning
                        // its cached value.
                        SC.Refresh();
                        int waitTime = 0;
                        // Polls once a second for at most six times ProcessWaitTime: with 5000
                        // that is 30 polls. A service still StopPending after that is left as it
                        // is, and the loop moves on to the next one.
                        while (SC.Status == ServiceControllerStatus.StopPending && waitTime < 6 * UpdateEnv.ProcessWaitTime && !UpdateEnv.IsCancelled)
                        {
                            UpdateLogger.WriteTrace("AGUARDO A INTERRUPÇÃO DO SERVIÇO: " + SC.DisplayName);
                            Thread.Sleep(1000);
                            waitTime += 1000;
                            SC.Refresh();
                        }
                    }
                }
                finally
                {
                    // Disposes every controller from the second scan, even when a cancellation
                    // returns early.
                    FreeServiceList(services);
                }
            }
            catch (Exception ex)
            {
                UpdateLogger.WriteTrace("OCORREU UM ERRO AO TENTAR PARAR OS APLICATIVOS!");
                UpdateLogger.WriteTrace(ex.GetType() + ": " + ex.Message);
                // Any unexpected failure returns false, which makes PerformUpdate abandon the
                // update.
                return false;
            }
            return true;
        }
        #endregion
        public static void StartApplicationService(string applicationId, String[] applicationArgs)
        {
            using (var SC = new ServiceController(applicationId))
            {
                // Only a stopped service is started. One that is running or pending is left alone,
                // with no error raised.
                if (SC.Status == ServiceControllerStatus.Stopped)
                {
                    // Arguments go to the service's start routine only when at least one is given.
                    if (applicationArgs != null && applicationArgs.Length > 0)
                    {
                        SC.Start(applicationArgs);
                    }
                    else
                    {
                        SC.Start();
                    }
                }
            }
        }
    }
}
