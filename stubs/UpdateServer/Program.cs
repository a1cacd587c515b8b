// Stand-in for the update server that RM.Update installs from. Serves the files of a folder over
// HttpListener, with every answer computed from those files:
//   UpdateServer.exe PREFIX FOLDER [--alias NAME] [--cache PATH] [--update-manager]
// PREFIX is a listener prefix such as http://localhost:8080/. --alias is the alias that
// wsUpdate/AliasName answers, --cache the download cache folder that the server names, and
// --update-manager makes api/v1/RMSUpdate/Initialized answer "true".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace UpdateServer
{
    [DataContract]
    class FileEntry
    {
        [DataMember] public string FilePath { get; set; }
        [DataMember] public string Hash { get; set; }
        [DataMember] public long Size { get; set; }
    }

    static class Program
    {
        static string _root;
        static string _alias = "";
        static string _cachePath = "";
        static bool _updateManager;

        static void Main(string[] args)
        {
            _root = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--alias": _alias = args[++i]; break;
                    case "--cache": _cachePath = args[++i]; break;
                    case "--update-manager": _updateManager = true; break;
                    default: throw new ArgumentException("Unknown option: " + args[i]);
                }
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            string basePath = new Uri(args[0].Replace("*", "localhost").Replace("+", "localhost")).AbsolutePath;
            Console.WriteLine("Listening on " + args[0]);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                    path = path.StartsWith(basePath) ? path.Substring(basePath.Length) : path;
                    Console.WriteLine(context.Request.HttpMethod + " " + path);
                    Answer(context.Response, path);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerResponse response, string path)
        {
            const string wsUpdate = "wsUpdate/", updateManager = "api/v1/RMSUpdate/";
            if (Is(path, wsUpdate + "AliasName"))
                Write(response, new XElement("string", _alias).ToString(), "text/xml");
            else if (Is(path, wsUpdate + "LoadFileList/client"))
                Write(response, new XElement("ArrayOfUpdateFile", ListFiles().Select(f =>
                    new XElement("UpdateFile", new XElement("FilePath", f.FilePath), new XElement("Hash", f.Hash), new XElement("Size", f.Size)))).ToString(), "text/xml");
            else if (Is(path, wsUpdate + "GetDownloadCachePath"))
                Write(response, _cachePath, "text/plain");
            else if (path.StartsWith(wsUpdate + "Download/", StringComparison.OrdinalIgnoreCase))
                WriteFile(response, path.Substring((wsUpdate + "Download/").Length), compress: true);
            else if (Is(path, updateManager + "Initialized"))
                Write(response, _updateManager ? "true" : "false", "text/plain");
            else if (Is(path, updateManager + "Client"))
            {
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(List<FileEntry>)).WriteObject(stream, ListFiles());
                    Write(response, Encoding.UTF8.GetString(stream.ToArray()), "application/json");
                }
            }
            else if (Is(path, updateManager + "CachePath"))
                Write(response, _cachePath, "text/plain");
            else if (path.StartsWith(updateManager + "Download/", StringComparison.OrdinalIgnoreCase))
                WriteFile(response, path.Substring((updateManager + "Download/").Length), compress: false);
            else
                response.StatusCode = 404;
        }

        static bool Is(string path, string route) => string.Equals(path.TrimEnd('/'), route, StringComparison.OrdinalIgnoreCase);

        static List<FileEntry> ListFiles()
        {
            using (var md5 = MD5.Create())
            {
                return Directory.GetFiles(_root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(f => new FileEntry
                {
                    FilePath = f.Substring(_root.Length).Replace(Path.DirectorySeparatorChar, '/'),
                    Hash = Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(f))),
                    Size = new FileInfo(f).Length,
                }).ToList();
            }
        }

        static void WriteFile(HttpListenerResponse response, string relativePath, bool compress)
        {
            string file = Path.GetFullPath(Path.Combine(_root, relativePath));
            if (!file.StartsWith(_root) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }

            byte[] data = File.ReadAllBytes(file);
            if (compress)
            {
                using (var stream = new MemoryStream())
                {
                    using (var gzip = new GZipStream(stream, CompressionMode.Compress))
                        gzip.Write(data, 0, data.Length);
                    data = stream.ToArray();
                }
            }
            Write(response, data, "application/octet-stream");
        }

        static void Write(HttpListenerResponse response, string text, string contentType)
        {
            Write(response, Encoding.UTF8.GetBytes(text), contentType + "; charset=utf-8");
        }

        static void Write(HttpListenerResponse response, byte[] data, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
