/*
 * Keeps a local cache of downloaded update files, so a file whose size and hash still match can be
 * copied instead of fetched again. GetDownloadCacheFileName names the cache entry after the file's
 * hash. CopyFromDownloadCache tries that entry before a server download, and CopyToDownloadCache
 * stores a freshly downloaded file under the same name.
 */
using System;
using System.IO;
using System.Net.Http;

namespace GARMEREL.Update
{
    internal static class DownloadCacheService
    {
        public static string GetDownloadCacheFileName(string downloadCachePath, string fileHash, string localFileName)
        {
            // With no existing cache folder or no hash the result is null, and both copy methods
            // then report a miss. Files built with only a path, such as the blob configuration
            // files, always end here.
            var downloadCacheExists = !string.IsNullOrEmpty(downloadCachePath) && Directory.Exists(downloadCachePath);

            string cacheFileName = null;

            if (downloadCacheExists && fileHash != null)
            {
                // The Base64 hash is turned into uppercase hex for use in a file name: bytes AB 01
                // give "AB-01" from BitConverter and "AB01" once the dashes are removed. An
                // invalid Base64 string throws FormatException to the caller.
                var hashString = BitConverter.ToString(Convert.FromBase64String(fileHash)).Replace("-", string.Empty);
                // localFileName is still relative here, so "bin\app.dll" maps to
                // "<cache>\bin\app.dll.AB01", and each version of a file gets its own entry.
                cacheFileName = Path.Combine(downloadCachePath, $"{localFileName}.{hashString}");
            }
            return cacheFileName;
        }

        public static bool CopyFromDownloadCache(string cacheFileName, string localFileName, UpdateFile file, int fileIndex, int fileCount)
        {
            if (string.IsNullOrEmpty(cacheFileName))
            {
                UpdateLogger.WriteTrace($"PASTA DE CACHE DE DOWNLOAD NÃO INFORMADA OU NÃO EXISTE: {file.Path}");
                return false;
            }

            if (!File.Exists(cacheFileName))
            {
                UpdateLogger.WriteTrace($"ARQUIVO DE CACHE NÃO EXISTE. ELE SERÁ BAIXADO DO SERVIDOR DE ATUALIZAÇÃO: {cacheFileName}");
                return false;
            }

            // A stale or damaged entry is rejected by size and hash before copying, so the caller
            // falls back to the server.
            if (!FileHelper.IsSameFile(file.Size, file.Hash, cacheFileName))
            {
                UpdateLogger.WriteTrace($"ARQUIVO DE CACHE DESATUALIZADO. BAIXANDO DO SERVIDOR DE ATUALIZAÇÃO: {cacheFileName}");
                return false;
            }

            UpdateEnv.UpdateProgress(Properties.Resources.StrDownloadingFile + " " + file.Path, fileIndex, fileCount);

            try
            {
                File.Copy(cacheFileName, localFileName, true);
                return true;
            }
            catch (Exception e)
            {
                UpdateLogger.WriteTrace($"ERRO COPIANDO ARQUIVO A PARTIR DA PASTA DE CACHE DE DOWNLOAD: {file.Path}");
                UpdateLogger.WriteTrace($"ARQUIVO DO CACHE: {cacheFileName}");
                UpdateLogger.WriteException(e);
                return false;
            }
        }

        public static void CopyToDownloadCache(string filePath, string localFileName, string cacheFileName)
        {
            if (string.IsNullOrEmpty(cacheFileName))
            {
                return;
            }

            // Failures are only logged, so a download that succeeded is not reported as failed
            // because caching it did not work.
            try
            {
                File.Copy(localFileName, cacheFileName, true);
            }
            catch (Exception e)
            {
                UpdateLogger.WriteTrace($"ERRO AO COPIAR ARQUIVO BAIXADO PARA A PASTA DE CACHE DE DOWNLOAD: {filePath}");
                UpdateLogger.WriteTrace($"ARQUIVO DO CACHE: {cacheFileName}");
                UpdateLogger.WriteException(e);
            }
        }
    }
}
