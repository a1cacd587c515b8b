/*
 * Holds process-wide settings and state for the updater, mostly filled by ParseArguments and read
 * by the download, process and logging code. Run creates the updater window. From then on
 * IsInteractive is true and UpdateProgress also sends messages to that window; before it, progress
 * only reaches the log. IsCancelled is the shared flag the long-running loops check in order to
 * stop.
 */
using GARMEREL.Update.InstallArgs;
using System;
using System.Text;
using System.Windows.Forms;

namespace GARMEREL.Update
{
    internal static class UpdateEnv
    {
        public const string UpdateProgramName = "RM.Update.exe";
        public const string UpdateListFileName = "_filelist.dat";

        public static string GetAliasName()
        {
            return InstallArgsResolver.Default.GetAliasName();
        }

        public static string GetHost()
        {
            return InstallArgsResolver.Default.GetHost();
        }

        public static Form Run()
        {
            FormInstance = new FormUpdater();
            return FormInstance;
        }

        public static bool IsInteractive()
        {
            return FormInstance != null;
        }

        /// <summary>
        /// A step and maximum of zero, the defaults, are used for plain status messages.
        /// </summary>
        public static void UpdateProgress(string message, int step = 0, int maxSteps = 0)
        {
            UpdateLogger.WriteTrace(message);

            // If running in GUI mode updates the progress control.
            if (FormInstance != null)
            {
                FormInstance.UpdateProgress(message, step, maxSteps);
            }
        }

        /// <summary>
        /// These static fields are writable by any code in the assembly and hold their initial
        /// values until ParseArguments runs.
        /// </summary>
        public static bool LogEnabled = false;
        public static readonly DateTime StartTime = DateTime.Now;
        public static string DownloadPath = null;
        public static string ApplicationId = null;
        public static string ApplicationPath = null;
        public static string[] ApplicationArgs = null;
        public static bool IsInstall = false;
        public static bool IsCancelled = false;
        public static bool IsUpdateManager { get; set; } = false;
        public static bool IsValid { get; private set; } = false;

        /// <summary>
        /// Milliseconds to wait between process-stopping rounds.
        /// </summary>
        public static int ProcessWaitTime = 5000;
        private static FormUpdater FormInstance = null;

        /// <summary>
        /// Each argument has the form name=value. A leading '/' or '-' is stripped and the name is
        /// matched ignoring case, so "/temp=C:\x" and "TEMP=C:\x" both set DownloadPath. Unknown
        /// names and empty values are ignored, and a repeated name keeps its last value.
        /// </summary>
        public static bool ParseArguments(string[] args)
        {
            foreach (var item in args)
            {
                var index = item.IndexOf('=');

                // Arguments without '=' or starting with '=' are ignored.
                if (index > 0)
                {
                    var param = item.Substring(0, index);

                    if (param.StartsWith("/") || param.StartsWith("-"))
                    {
                        param = param.Substring(1);
                    }

                    var arg = item.Substring(index + 1);

                    if (string.IsNullOrEmpty(arg))
                    {
                        continue;
                    }

                    switch (param.ToUpper())
                    {
                        case "APPID":
                            // Gets key identifying the application to be launched after update.
                            ApplicationId = arg;
                            break;
                        case "APPPATH":
                            // Gets the path where applications are installed.
                            ApplicationPath = arg;
                            break;
                        // For example "QXxC" decodes to "A|B" and gives two arguments. A string
                        // that fails to decode is logged and leaves ApplicationArgs unchanged.
                        case "ARGS":
                            // Gets command line parameters to be passed to the application after update.
                            try
                            {
                                // The params are separated by '|' and encoded in Base64.
                                ApplicationArgs = Encoding.UTF8.GetString(Convert.FromBase64String(arg)).Split('|');
                            }
                            catch (Exception e)
                            {
                                UpdateLogger.WriteTrace("OCORREU UM ERRO CONVERTENDO OS ARGUMENTOS DA LINHA DE COMANDO.");
                                UpdateLogger.WriteTrace($"{e.GetType()}: {e.Message}");
                            }
                            break;
                        case "LOG":
                            // Gets true if log file must be created.
                            LogEnabled = (string.Compare(arg, Boolean.TrueString, true) == 0);
                            break;
                        case "TEMP":
                            // Gets the destination folder for the files to be downloaded.
                            DownloadPath = arg;
                            break;
                    }
                }
            }

            // Checks if required parameters was informed
            IsValid = (!string.IsNullOrEmpty(ApplicationId) && !string.IsNullOrEmpty(ApplicationPath) && !string.IsNullOrEmpty(DownloadPath));

            // Only APPID, APPPATH and TEMP are required; ARGS and LOG are optional.
            return IsValid;
        }
    }
}
