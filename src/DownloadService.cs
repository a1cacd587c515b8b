/*
 * Puts every file an update needs into the download folder: first the list from the update server
 * handler, then the blob configuration container. Each file goes through DownloadFile, which
 * rejects paths outside the target folders, keeps files already present and matching, tries the
 * download cache, and only then fetches the bytes. Files that fail with an error are collected
 * and, in window mode, offered for retry until they succeed or the user cancels. Relative paths of
 * handled files build up in one StringBuilder across all passes and are written as the file list
 * at the end.
 */
using GARMEREL.Update.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GARMEREL.Update
{
    internal static class DownloadService
    {
        /// <summary>
        /// Returns true only when every pass finished and the list was written. Cancellation, an
        /// empty file list, errors left unresolved or any exception all give false.
        /// </summary>
        internal static bool PerformDownload()
        {
            // User has cancelled.
            if (UpdateEnv.IsCancelled)
            {
                return false;
            }

            UpdateEnv.UpdateProgress(Properties.Resources.StrDownloadingFiles);

            // Both values come from the same handler, chosen by UpdateEnv.IsUpdateManager, so the
            // list and the cache folder belong together.
            var (files, downloadCachePath) = PrepareFilesForDownload();

            // Are there any files to download?
            if (files == null || !files.Any())
            {
                return false;
            }

            try
            {
                // Ensures the download destination folder exists.
                if (!Directory.Exists(UpdateEnv.DownloadPath))
                {
                    Directory.CreateDirectory(UpdateEnv.DownloadPath);
                }

                // Both collections are shared by the two download steps and the retry passes
                // below, so a file that succeeds on a retry joins the same list.
                var fileList = new StringBuilder();
                var errorFiles = new List<UpdateFile>();

                // Download each file from the list provided by UpdateServerHandler.GetFileList().

                if (!DownloadFiles(fileList, errorFiles, downloadCachePath, files))
                {
                    return false;
                }

                // Download the configuration files from Azure Blob storage.

                if (!DownloadAzureConfigurationFiles(fileList, errorFiles, downloadCachePath))
                {
                    return false;
                }

                // Each pass retries only the files that failed in the previous pass. Without a
                // window the method returns false at once, because DownloadFile has already
                // retried those files itself.
                while (errorFiles.Count > 0)
                {
                    // Ask to retry any file that has errors during download (without the window there is no one to ask)
                    if (!UpdateEnv.IsInteractive() || MessageBox.Show(string.Format(Properties.Resources.StrDownloadError, errorFiles.Count),
                        Properties.Resources.StrErrorDialogCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    {
                        return false;
                    }

                    files = errorFiles;
                    errorFiles = new List<UpdateFile>();

                    if (!DownloadFiles(fileList, errorFiles, downloadCachePath, files))
                    {
                        return false;
                    }
                }

                // Saves a file containing a list of all downloaded files.
                WriteFileList(fileList);

                // Download completed successfully.
                return true;
            }
            catch (Exception e)
            {
                UpdateEnv.UpdateProgress(Properties.Resources.StrErrorDownloadFiles + Environment.NewLine + Properties.Resources.StrCaptionError + " " + e.Message, -1, -1);

                UpdateLogger.WriteTrace("OCORREU UM ERRO FAZENDO O DOWNLOAD DOS ARQUIVOS DO SERVIDOR.");
                UpdateLogger.WriteTrace($"ERRO: {e.Message}");
                UpdateLogger.WriteTrace(e.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Returns false only when the user cancels. A file for which DownloadFile gives false is
        /// neither listed nor queued for retry, while null queues it in errorFiles.
        /// </summary>
        private static bool DownloadFiles(StringBuilder fileList, List<UpdateFile> errorFiles, string downloadCachePath, List<UpdateFile> files)
        {
            UpdateLogger.WriteTrace("INICIANDO DOWNLOAD DOS ARQUIVOS.");

            var fileCount = files.Count;
            var fileIndex = 0;

            foreach (var file in files)
            {
                var isOk = DownloadFile(downloadCachePath, file, fileIndex, fileCount);

                // true means the file is in place, null means a retryable error, and false means
                // skipped.
                if (isOk == true)
                {
                    fileList.AppendLine(file.Path);
                }
                else if (isOk == null)
                {
                    errorFiles.Add(file);
                }

                fileIndex++;

                // User has cancelled.
                if (UpdateEnv.IsCancelled)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Lists the configuration container and passes each blob through DownloadFile. The
        /// UpdateFile built here has only a path, so it never matches the same-file check or the
        /// cache and is downloaded on every run. Without a blob helper or container name the step
        /// is skipped and counts as success.
        /// </summary>
        private static bool DownloadAzureConfigurationFiles(StringBuilder fileList, List<UpdateFile> errorFiles, string downloadCachePath)
        {
            if (BlobHelper.Instance != null && !string.IsNullOrEmpty(Properties.Resources.InstallStorageConfigContainer))
            {
                var blobFiles = BlobHelper.Instance.ListBlobs(Properties.Resources.InstallStorageConfigContainer);
                var blobFilesCount = blobFiles.Count;

                for (int i = 0; i < blobFilesCount; i++)
                {
                    string filePath = blobFiles[i];

                    var file = new UpdateFile
                    {
                        Path = filePath,
                    };

                    var isOk = DownloadFile(downloadCachePath, file, i, blobFilesCount);

                    if (isOk == true)
                    {
                        fileList.AppendLine(filePath);
                    }
                    else if (isOk == null)
                    {
                        errorFiles.Add(file);
                    }

                    // User has cancelled.
                    if (UpdateEnv.IsCancelled)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when the file is in place (already matching, copied from cache or
        /// downloaded). It returns false when skipped for cancellation or an invalid path, and null
        /// when the download failed and may be retried.
        /// </summary>
        private static bool? DownloadFile(string downloadCachePath, UpdateFile file, int fileIndex, int fileCount)
        {
            // Gets the download destination file name.
            string localFileName = FileHelper.GetLocalFileName(file.Path);

            // The cache name is built from the relative name before it is joined to the download
            // folder, so cache entries follow the server's relative layout.
            string cacheFileName = DownloadCacheService.GetDownloadCacheFileName(downloadCachePath, file.Hash, localFileName);

            // Path.Combine returns the second path unchanged when it is rooted, and ".." segments
            // survive it. An absolute path or "..\..\x.dll" could therefore point outside the
            // folder, which the check below rejects.
            localFileName = Path.Combine(UpdateEnv.DownloadPath, localFileName);

            // The destination must stay inside the download folder.
            if (!IsInsideFolder(UpdateEnv.DownloadPath, localFileName))
            {
                UpdateLogger.WriteTrace("CAMINHO DE ARQUIVO INVÁLIDO, FORA DA PASTA DE DOWNLOAD: " + file.Path);
                return false;
            }

            // The cache file must stay inside the download cache folder.
            if (!string.IsNullOrEmpty(cacheFileName) && !IsInsideFolder(downloadCachePath, cacheFileName))
            {
                // An unusable cache name only disables the cache for this file; the download
                // itself goes on.
                cacheFileName = null;
            }

            // If the file already exists and is the same we won't download it again.
            if (File.Exists(localFileName) && FileHelper.IsSameFile(file.Size, file.Hash, localFileName))
            {
                return true;
            }

            if (DownloadCacheService.CopyFromDownloadCache(cacheFileName, localFileName, file, fileIndex, fileCount))
            {
                return true;
            }

            UpdateEnv.UpdateProgress(Properties.Resources.StrDownloadingFile + " " + file.Path, fileIndex, fileCount);

            // Retry the download up to 3 times.
            var retryCount = 3;

            // Interactive runs return null on the first error and leave retries to the prompt.
            // Otherwise retryCount-- > 0 passes for 3, 2 and 1, which gives four attempts in all
            // before null.
            while (true)
            {
                // User has cancelled.
                if (UpdateEnv.IsCancelled)
                {
                    return false;
                }

                try
                {
                    // Downloads the file
                    var fileData = DownloadFileData(file.Path);

                    // Only non-empty data is written and cached; the method returns true in either
                    // case.
                    if (fileData != null && fileData.Length > 0)
                    {
                        WriteFileData(localFileName, fileData);

                        DownloadCacheService.CopyToDownloadCache(file.Path, localFileName, cacheFileName);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    UpdateLogger.WriteTrace("ERRO NO DOWNLOAD DO ARQUIVO: " + file.Path);
                    UpdateLogger.WriteException(e);

                    // User has cancelled.
                    if (UpdateEnv.IsCancelled)
                    {
                        return false;
                    }

                    if (UpdateEnv.IsInteractive())
                    {
                        return null;
                    }

                    if (retryCount-- > 0)
                    {
                        continue;
                    }

                    return null;
                }
            }
        }

        private static bool IsInsideFolder(string baseFolder, string fileName)
        {
            // The trailing separator stops sibling folders from matching by prefix: with base
            // "C:\tmp", "C:\tmp2\a.dll" fails. GetFullPath resolves ".." first, so
            // "C:\tmp\..\x.dll" becomes "C:\x.dll" and is rejected.
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(fileName);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static byte[] DownloadFileData(string filePath)
        {
            // The source is picked in a fixed order: the blob helper when one exists, then the
            // update manager handler, then the update server handler.
            if (BlobHelper.Instance != null)
            {
                return BlobHelper.Instance.GetBlob(Properties.Resources.InstallStorageContainer, filePath);
            }

            if (UpdateEnv.IsUpdateManager)
            {
                return UpdateServerHandlerCore.DownloadFileData(filePath);
            }

            return UpdateServerHandler.DownloadFileData(filePath);
        }

        private static void WriteFileData(string localFileName, byte[] fileData)
        {
            // Ensures the destination folder exists.
            string downloadDir = Path.GetDirectoryName(localFileName);
            if (!Directory.Exists(downloadDir))
            {
                Directory.CreateDirectory(downloadDir);
            }

            // Writes the data into the destination file.
            using (var stream = new FileStream(localFileName, FileMode.Create, FileAccess.Write))
            {
                // FileMode.Create truncates any existing file, so an older copy at the same path
                // is fully replaced.
                stream.Write(fileData, 0, fileData.Length);
                stream.Flush();
            }
        }

        private static void WriteFileList(StringBuilder fileList)
        {
            if (fileList.Length == 0)
            {
                return; // Don't create the file list if there are no filenames in it
            }

            // One relative path per line, in the order the files were confirmed, including files
            // that were already present or came from the cache.
            using (var fileStream = new FileStream(Path.Combine(UpdateEnv.DownloadPath, UpdateEnv.UpdateListFileName), FileMode.Create, FileAccess.Write))
            {
                using (var sw = new StreamWriter(fileStream))
                {
                    sw.Write(fileList.ToString());
                    sw.Flush();
                }
            }
        }

        private static (List<UpdateFile> files, string downloadCachePath) PrepareFilesForDownload()
        {
            // The casts give both branches one tuple type, pairing the list and cache-path
            // functions of the same handler.
            var (getFileList, getDownloadCachePath) = !UpdateEnv.IsUpdateManager ?
                ((Func<List<UpdateFile>>)UpdateServerHandler.GetFileList, (Func<string>)UpdateServerHandler.GetDownloadCachePath) :
                ((Func<List<UpdateFile>>)UpdateServerHandlerCore.GetFileList, (Func<string>)UpdateServerHandlerCore.GetDownloadCachePath);

            var files = getFileList();
            var downloadCachePath = getDownloadCachePath();

            return (files, downloadCachePath);
        }
    }
}
