/*
 * Talks to the update server's REST endpoints under api/v1/RMSUpdate, building each URL once from
 * the configured host and handing the HTTP work to RMSUpdateHttpClientHelper. The file list comes
 * back as JSON and is deserialized into UpdateFile objects. File downloads put an escaped relative
 * path into a URL template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GARMEREL.Update.Services
{
    internal static class UpdateServerHandlerCore
    {
        #region Variables

        /// <summary>
        /// EnsureTrailingSlash lets each template below append its path directly, so a host given
        /// without a trailing slash still yields a single separator before api/.
        /// </summary>
        private static readonly string _baseAddress = UpdateEnv.GetHost().EnsureTrailingSlash();
        /// <summary>
        /// The doubled braces leave a literal {0} placeholder in the interpolated string, and
        /// GetUrl later fills it with string.Format.
        /// </summary>
        private static readonly string _downloadFileUrl = $"{_baseAddress}api/v1/RMSUpdate/Download/{{0}}";
        private static readonly string _downloadCachePathUrl = $"{_baseAddress}api/v1/RMSUpdate/CachePath";
        private static readonly string _loadFileListUrl = $"{_baseAddress}api/v1/RMSUpdate/{{0}}";
        private static readonly string _isActiveUrl = $"{_baseAddress}api/v1/RMSUpdate/Initialized";

        #endregion Variables

        public static byte[] DownloadFileData(string filePath)
        {
            return RMSUpdateHttpClientHelper.DownloadFile(GetUrl(_downloadFileUrl, Uri.EscapeUriString(filePath)));
        }

        public static bool IsActive()
        {
            try
            {
                // Any body other than true, compared ignoring case, gives false, and so does any
                // exception from the request.
                return string.Compare(RMSUpdateHttpClientHelper.DownloadString(_isActiveUrl), "true", ignoreCase: true) == 0;
            }
            catch
            {
                return false;
            }
        }

        public static string GetDownloadCachePath()
        {
            return RMSUpdateHttpClientHelper.DownloadString(_downloadCachePathUrl);
        }

        public static List<UpdateFile> GetFileList()
        {
            string fileList = RMSUpdateHttpClientHelper.DownloadString(GetUrl(_loadFileListUrl, "Client"));

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(fileList)))
            {
                var deserializer = new DataContractJsonSerializer(typeof(List<UpdateFile>));
                // The as operator returns null rather than throwing when the deserialized object
                // is not a List<UpdateFile>.
                return deserializer.ReadObject(stream) as List<UpdateFile>;
            }
        }

        #region Private Methods

        private static string GetUrl(string template, string parameter)
        {
            return string.Format(template, parameter);
        }

        #endregion Private Methods
    }
}
