/*
 * Fetches update data from the server's wsUpdate endpoints with WebClient, sending each request
 * through the system proxy with the current user's default network credentials. Downloaded files
 * arrive gzip-compressed and are expanded in memory before being returned. The file list is
 * fetched as UTF-8 text, parsed as XML and turned into UpdateFile entries. Failures while fetching
 * or parsing the list are shown through UpdateEnv.UpdateProgress, traced, and reach the caller as
 * null. GetDownloadCachePath only traces its failures. UpdateServicePointManager changes
 * process-wide TLS settings that apply to every later HTTPS request in the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace GARMEREL.Update
{
    internal static class UpdateServerHandler
    {
        public static byte[] DownloadFileData(string filePath)
        {
            // Unlike the Core handler, this one does not normalize a trailing slash on the host,
            // and filePath is inserted without escaping.
            string url = string.Format("{0}/wsUpdate/Download/{1}",
                                             UpdateEnv.GetHost(),
                                             filePath);
            using (WebClient client = new WebClient())
            {
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                // DownloadData throws WebException on HTTP errors, and nothing here catches it, so
                // it reaches the caller.
                return Decompress(client.DownloadData(url));
            }
        }

        /// <summary>
        /// The whole input and output are held in memory, and data must be a gzip stream or
        /// GZipStream throws while reading.
        /// </summary>
        private static byte[] Decompress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
                {
                    using (MemoryStream bytestream = new MemoryStream())
                    {
                        gz.CopyTo(bytestream);
                        return bytestream.ToArray();
                    }
                }
            }
        }

        public static void UpdateServicePointManager()
        {
            string host = UpdateEnv.GetHost();
            // Only a host that begins with https changes the settings, and the handler is combined
            // with any callbacks already registered rather than replacing them.
            if (!string.IsNullOrEmpty(host) && host.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                // Enables TLS 1.0, 1.1 and 1.2 for all later connections in the process, replacing
                // the protocol set that was there.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when the platform's chain and name checks report no
            // errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static string GetDownloadCachePath()
        {
            using (WebClient client = new WebClient())
            {
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                try
                {
                    return client.DownloadString(string.Format("{0}/wsUpdate/GetDownloadCachePath", UpdateEnv.GetHost()));
                }
                catch(Exception ex)
                {
                    string sMsg = ex.Message;
                    // When the server's error response carries an Error header, that header text
                    // replaces the generic exception message in the log.
                    if (ex is WebException webEx && webEx.Response != null && webEx.Response.Headers["Error"] != null)
                        sMsg = webEx.Response.Headers["Error"];

                    UpdateLogger.WriteTrace("OCORREU UM ERRO CARREGANDO A LISTA DE ARQUIVOS PARA DOWNLOAD.\r\n" + 
                                            "ERRO: " + sMsg + "\r\n" +
                                            ex.StackTrace);
                }
            }
            // Reached only when the request threw, so callers must handle null.
            return null;
        }

        public static List<UpdateFile> GetFileList()
        {
            UpdateLogger.WriteTrace("CARREGANDO LISTA DE ARQUIVOS PARA DOWNLOAD.");
            // Returns null after an error, and an empty body is handled the same way as a failed
            // download.
            string sFileList = DownloadFileString();
            if (string.IsNullOrEmpty(sFileList))
                return null;

            // Checked between download and parse, so a cancellation during the request stops
            // before any work on the list.
            if(UpdateEnv.IsCancelled)
                return null;

            XmlDocument doc = LoadFileListDocument(sFileList);
            if (doc == null)
                return null;

            List<UpdateFile> files = new List<UpdateFile>();
            // Every child of the root must hold FilePath, Hash and Size elements. A missing
            // element, or a Size that is not an integer in the current culture's number format,
            // throws out of this method uncaught.
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                files.Add(new UpdateFile()
                {
                    Path = node["FilePath"].InnerText,
                    Hash = node["Hash"].InnerText,
                    Size = long.Parse(node["Size"].InnerText, CultureInfo.CurrentCulture)
                });
            }
            return files;
        }

        private static string DownloadFileString()
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                try
                {
                    return client.DownloadString(string.Format("{0}/wsUpdate/LoadFileList/client", UpdateEnv.GetHost()));
                }
                catch(Exception ex)
                {
                    string sMsg = ex.Message;
                    if (ex is WebException webEx && webEx.Response != null && webEx.Response.Headers["Error"] != null)
                        sMsg = webEx.Response.Headers["Error"];

                    // The localized text goes to the user through UpdateProgress, while the trace
                    // below gets the detailed message and stack.
                    UpdateEnv.UpdateProgress(Properties.Resources.StrErrorDownloadingFileList + Environment.NewLine +
                                             Properties.Resources.StrCaptionError + " " + sMsg, 
                                             -1, -1);
                    UpdateLogger.WriteTrace("OCORREU UM ERRO CARREGANDO A LISTA DE ARQUIVOS PARA DOWNLOAD.\r\n" + 
                                            "ERRO: " + sMsg + "\r\n" +
                                            ex.StackTrace);
                }
            }
            return null;
        }

        private static XmlDocument LoadFileListDocument(string fileXML)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops LoadXml from fetching any external DTD or entity that the
            // server's document refers to.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(fileXML);
            }
            catch (Exception ex)
            {
                UpdateEnv.UpdateProgress(Properties.Resources.StrErrorProcessingFileList + Environment.NewLine +
                                         Properties.Resources.StrCaptionError + " " + ex.Message,
                                         -1, -1);
                UpdateLogger.WriteTrace("OCORREU UM ERRO PROCESSANDO A LISTA DE ARQUIVOS PARA DOWNLOAD.\r\n" +
                                        "ERRO: " + ex.Message + "\r\n" +
                                        ex.StackTrace);
                return null;
            }
            return doc;
        }
    }
}
