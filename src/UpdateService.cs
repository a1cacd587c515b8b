/*
 * Applies a downloaded update to the application folder. PerformUpdate runs the steps in order: it
 * waits for write access, stops services and processes that run from the folder, copies the files,
 * then launches the application. It stops at the first step that reports failure, and the finally
 * block asks for stopped services to be restarted whether the steps finish, fail or throw.
 * ReplaceFiles reads a list of relative paths from the download folder and handles up to ten files
 * at once. Each existing file is moved into a freshly emptied UPDATE_LastVersion folder before the
 * new one is copied in, and it is moved back if the copy fails. UpdateEnv.IsCancelled is checked
 * between steps and for each file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GARMEREL.Update
{
    internal static class UpdateService
    {
        /// <summary>
        /// The attribute marks this log prefix as not localizable, so localization tooling leaves
        /// it untranslated.
        /// </summary>
        [Localizable(false)]
        const string LOG_REPLACE_FILE_ERROR = "Erro geral em Replace Files "; 
        
        internal static void PerformUpdate()
        {
            try
            {
                // Loops until the folder is writable. A non-interactive run, or any dialog answer
                // other than Retry, abandons the update before anything is stopped.
                while (!FileHelper.CheckWriteAccess(UpdateEnv.ApplicationPath))
                {
                    UpdateLogger.WriteTrace("ERRO! O USUÁRIO NÃO POSSUI PERMISSÃO DE ESCRITA NA PASTA DO RM!");
                    if (!UpdateEnv.IsInteractive() ||
                        MessageBox.Show(Properties.Resources.StrInstallFolderWriteErro, Properties.Resources.StrErrorDialogCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                        return;
                }

                // Services are stopped before processes. A false from either ends the update, so
                // files are replaced only once both succeed.
                if (!WindowsServiceManager.StopAllServices(UpdateEnv.ApplicationPath))
                    return;

                if (!ProcessManager.StopAllProcess(UpdateEnv.ApplicationPath))
                    return;

                if (!ReplaceFiles(UpdateEnv.DownloadPath, UpdateEnv.ApplicationPath))
                    return;

                ExecuteApplication(UpdateEnv.ApplicationId, UpdateEnv.ApplicationArgs);
            }
            finally
            {
                // Runs even when an earlier step returned or threw, so services stopped by
                // StopAllServices come back up unless cancellation is set, which RestartServices
                // checks for each service.
                WindowsServiceManager.RestartServices();
            }
        }

        private static bool ReplaceFiles(string downloadPath, string applicationPath)
        {
            try
            {
                if (UpdateEnv.IsCancelled)
                {
                    return false;
                }

                UpdateEnv.UpdateProgress(UpdateEnv.IsInstall ? Properties.Resources.StrInstallingFiles : Properties.Resources.StrUpdatingFiles, 0, 0);

                var fileListPath = Path.Combine(downloadPath, UpdateEnv.UpdateListFileName);
                // A missing list means there is nothing to replace, and this counts as success
                // unless the run was cancelled.
                if (!File.Exists(fileListPath))
                {
                    return !UpdateEnv.IsCancelled;
                }

                // The backup folder sits inside the application folder and is wiped and recreated
                // on every run, so it holds only the files replaced by the latest update.
                var backupPath = Path.Combine(applicationPath, "UPDATE_LastVersion");
                InitializeBackupFolder(backupPath);

                // Each line of the list is one path relative to both the download folder and the
                // application folder.
                var files = File.ReadAllLines(fileListPath);
                var fileCount = files.Length;
                var fileIndex = 0;

                // Up to ten files are handled at once. fileIndex is shared by all workers and
                // changed only through Interlocked, so progress positions are unique but need not
                // follow list order.
                var options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                Parallel.ForEach(files, options, (filePath) =>
                {
                    ProcessFile(downloadPath, applicationPath, backupPath, filePath, fileCount, ref fileIndex);
                });
                
            }
            catch (AggregateException aggregateEx)
            {
                // Parallel.ForEach wraps exceptions from its workers, including the
                // ArgumentException thrown when the user picks Abort, in an AggregateException.
                UpdateLogger.WriteAggregateExceptionTrace(aggregateEx);
                return false;
            }
            catch (Exception ex)
            {
                UpdateLogger.WriteTrace(LOG_REPLACE_FILE_ERROR + ex.Message);
                return false;
            }

            // The end of the method counts as success only if nobody cancelled meanwhile. Files
            // skipped after errors or an Ignore answer do not make the result false.
            return !UpdateEnv.IsCancelled;
        }

        private static void InitializeBackupFolder(string backupPath)
        {
            UpdateLogger.WriteTrace("CRIA A PASTA DE BACKUP: " + backupPath);

            if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }

            Directory.CreateDirectory(backupPath);

            UpdateLogger.WriteTrace("PASTA DE BACKUP CRIADA: " + backupPath);
        }

        private static void ProcessFile(string downloadPath, string applicationPath, string backupPath, string filePath, int fileCount, ref int fileIndex)
        {
            if (UpdateEnv.IsCancelled)
            {
                return;
            }

            // The index is counted before the updater check, so a skipped updater entry still uses
            // up a progress position. With 5 lines and the updater listed third, positions 1 to 5
            // are all consumed.
            int currentIndex = Interlocked.Increment(ref fileIndex);

            // The updater program is never replaced, matched by file name ignoring case, in
            // whatever subfolder it is listed.
            if (string.Compare(Path.GetFileName(filePath), UpdateEnv.UpdateProgramName, true) == 0)
            {
                return;
            }

            // Non-interactive runs retry a failing file three times after the first attempt, four
            // tries in all, and then skip it without throwing. tryCount goes 3, 2, 1, and the
            // check fails at 0.
            int tryCount = 3;
            while (true)
            {
                try
                {
                    string sourceFilePath = Path.Combine(downloadPath, filePath);
                    string destFilePath = Path.Combine(applicationPath, filePath);
                    string backupFilePath = Path.Combine(backupPath, filePath);
                    // Rejects list entries such as ..\x, or absolute paths, that resolve outside
                    // any of the three folders. Path.Combine returns its second argument unchanged
                    // when that argument is rooted, and this check catches that case.
                    if (!IsPathInsideFolder(downloadPath, sourceFilePath) ||
                        !IsPathInsideFolder(applicationPath, destFilePath) ||
                        !IsPathInsideFolder(backupPath, backupFilePath))
                    {
                        UpdateLogger.WriteTrace("CAMINHO DE ARQUIVO INVÁLIDO: " + filePath);
                        return;
                    }

                    // A listed file that is absent from the download folder is logged and skipped,
                    // not treated as an error.
                    if (!File.Exists(sourceFilePath))
                    {
                        UpdateLogger.WriteTrace("ARQUIVO NÃO ENCONTRADO: " + sourceFilePath);
                        return;
                    }

                    UpdateEnv.UpdateProgress((UpdateEnv.IsInstall ? Properties.Resources.StrInstallingFile : Properties.Resources.StrUpdatingFile) + " " + filePath, currentIndex, fileCount);

                    // The backup must come first: it moves the current file away, and
                    // CopyDownloadedFile uses that backup to restore the file if the copy fails.
                    BackupLocalFile(destFilePath, backupFilePath);
                    CopyDownloadedFile(sourceFilePath, destFilePath, backupFilePath);
                    return;
                }
                catch (Exception ex)
                {
                    UpdateLogger.WriteTrace("OCORREU UM ERRO ATUALIZANDO O ARQUIVO: " + filePath);
                    UpdateLogger.WriteException(ex);

                    if (UpdateEnv.IsCancelled)
                        return;

                    if (!UpdateEnv.IsInteractive())
                    {
                        if (tryCount-- > 0)
                        {
                            continue;
                        }
                        return;
                    }

                    // Interactive runs ask the user. Abort throws, so the failure propagates
                    // through Parallel.ForEach and ReplaceFiles returns false. Retry repeats the
                    // whole attempt with no limit, and Ignore skips the file.
                    DialogResult result = MessageBox.Show(string.Format(Properties.Resources.StrFileUpdateError, filePath, ex.Message),
                                                          Properties.Resources.StrErrorDialogCaption,
                                                          MessageBoxButtons.AbortRetryIgnore,
                                                          MessageBoxIcon.Warning);
                    if (result == DialogResult.Abort)
                    {
                        throw new ArgumentException(ex.Message);
                    }
                    else if (result == DialogResult.Retry)
                    {
                        continue;
                    }
                    return;
                }
            }
        }

        private static bool IsPathInsideFolder(string basePath, string candidatePath)
        {
            // An empty base resolves to the current directory. The separator is appended so that
            // C:\App does not match C:\AppOld\x, and the prefix comparison ignores case.
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(candidatePath);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void BackupLocalFile(string localFileName, string backupFileName)
        {
            // A file that is new in this update has nothing to back up.
            if (!File.Exists(localFileName))
            {
                return;
            }

            var backupDirName = Path.GetDirectoryName(backupFileName);
            if (!Directory.Exists(backupDirName))
            {
                Directory.CreateDirectory(backupDirName);
            }

            try
            {
                // Removes a leftover backup of the same name, because File.Move throws when the
                // destination exists.
                if (File.Exists(backupFileName))
                {
                    File.Delete(backupFileName);
                }

                File.Move(localFileName, backupFileName);
            }
            catch (Exception ex)
            {
                UpdateLogger.WriteTrace("OCORREU UM ERRO AO CRIAR BACKUP DE: " + localFileName + " || EM: " + backupFileName);
                UpdateLogger.WriteException(ex);
                // Any failure is rethrown as ArgumentException, so ProcessFile's retry or prompt
                // handling applies and the copy is not attempted.
                throw new ArgumentException("OCORREU UM ERRO AO CRIAR BACKUP - " + ex.Message);
            }
        }

        private static void CopyDownloadedFile(string downloadFileName, string localFileName, string backupFileName)
        {
            try
            {
                var localDir = Path.GetDirectoryName(localFileName);
                // Missing destination subfolders are created here for files that are new in this
                // update.
                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                File.Copy(downloadFileName, localFileName, true);
            }
            catch (Exception ex)
            {
                UpdateLogger.WriteTrace("OCORREU UM ERRO COPIANDO O ARQUIVO DE: " + downloadFileName + " || PARA: " + localFileName);
                UpdateLogger.WriteException(ex);
                try
                {
                    // Moves the original back, so a failed copy leaves the previous version in
                    // place. If the restore fails it is only logged, and the copy error is still
                    // rethrown.
                    if (File.Exists(backupFileName))
                    {
                        File.Move(backupFileName, localFileName);
                    }
                }
                catch (Exception extEx)
                {
                    UpdateLogger.WriteTrace("OCORREU UM ERRO AO RESTAURAR O BACKUP DE: " + backupFileName + " || PARA: " + localFileName);
                    UpdateLogger.WriteException(extEx);
                }
                throw;
            }
        }

        private static void ExecuteApplication(string applicationId, string[] applicationArgs)
        {
            if (UpdateEnv.IsCancelled)
            {
                return;
            }

            UpdateEnv.UpdateProgress(UpdateEnv.IsInstall ? Properties.Resources.StrTerminatingInstall : Properties.Resources.StrTerminatingUpdate, 0, 0);
            try
            {
                // An existing file path is launched as a process, and any other value is treated
                // as a Windows service name.
                if (File.Exists(applicationId))
                {
                    ProcessManager.StartApplicationProcess(applicationId, applicationArgs);
                }
                else
                {
                    WindowsServiceManager.StartApplicationService(applicationId, applicationArgs);
                }
            }
            catch (Exception ex)
            {
                // A failure to start is only logged; the update itself has already been applied by
                // this point.
                UpdateLogger.WriteTrace("OCORREU UM ERRO INICIANDO A APLICAÇÃO.");
                UpdateLogger.WriteException(ex);
            }
        }
    }
}
