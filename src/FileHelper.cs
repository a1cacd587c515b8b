/*
 * File-system checks for the updater: turning server paths into Windows separators, probing
 * whether a folder can be written, and deciding whether a file on disk matches an expected size
 * and Base64 MD5 hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace GARMEREL.Update
{
    internal static class FileHelper
    {
        public static string GetLocalFileName(string fileName)
        {
            string localFileName = fileName;
            // Replace converts every '/' in one pass, so "bin/x/app.dll" becomes "bin\x\app.dll"
            // and the loop then stops.
            while (localFileName.Contains(@"/"))
            {
                localFileName = localFileName.Replace('/', '\\');
            }
            return localFileName;
        }

        /// <summary>
        /// Creating a missing folder counts as write access. An existing folder is tested by
        /// creating a randomly named file that DeleteOnClose removes when the stream closes. Any
        /// exception gives false.
        /// </summary>
        public static bool CheckWriteAccess(string path)
        {
            // Tries to check if path exists...

            bool result;

            if (!Directory.Exists(path))
            {
                try
                {
                    // Folder doesn't exists. Tries to create it.
                    Directory.CreateDirectory(path);
                    result = true;
                }
                catch
                {
                    result = false;
                }
            }
            else
            {
                try
                {
                    // Folder exists. Tries to create a file...
                    using (var fileStream = new FileStream(Path.Combine(path, Path.GetRandomFileName()), FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose))
                    {
                        fileStream.Close();
                    }
                    result = true;
                }
                catch
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// File.OpenRead throws when the file is missing, so callers check File.Exists first. A
        /// size mismatch returns false without hashing. Otherwise the Base64 MD5 must equal
        /// fileHash exactly, case included, so a null hash never matches.
        /// </summary>
        public static bool IsSameFile(long fileSize, string fileHash, string fileName)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream fs = File.OpenRead(fileName))
                {
                    using (var bs = new BufferedStream(fs, 2048))
                    {
                        // Compare the size first to be faster
                        var sizeOfSourceFile = fs.Length;

                        if (fileSize == sizeOfSourceFile)
                        {
                            // Compare the hash of the file
                            var encoded = Convert.ToBase64String(md5.ComputeHash(bs));
                            if (string.Compare(fileHash, encoded) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
