using GARMEREL.Update.InstallArgs;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GARMEREL.Update.Tests
{
    /// <summary>
    /// The install's download step, run in this process (without the window) against a local server.
    /// </summary>
    [Collection("UpdateEnv")]
    public class DownloadTests
    {
        private class HostResolver : IInstallArgsResolver
        {
            private readonly string _host;
            public HostResolver(string host) { _host = host; }
            public string GetHost() => _host;
            public string GetAliasName() => "GARMEREL";
        }

        /// <summary>
        /// A SynchronizationContext like a UI thread's that is blocked waiting: what is posted to it never runs.
        /// </summary>
        private class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
        }

        /// <summary>
        /// A local server that answers the file list and fails every download (HTTP 500).
        /// </summary>
        private static HttpListener ServeFileList(string fileListXml)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{TestFolder.FreePort()}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    if (context.Request.Url.AbsolutePath.EndsWith("wsUpdate/LoadFileList/client"))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(fileListXml);
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                        context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void Download_WithoutTheWindow_AFileThatNeverDownloads_FailsTheDownload()
        {
            using (var folder = new TestFolder())
            {
                var server = ServeFileList("<ArrayOfUpdateFile><UpdateFile><FilePath>a.txt</FilePath><Hash>AAAA</Hash><Size>3</Size></UpdateFile></ArrayOfUpdateFile>");
                FieldInfo defaultResolver = typeof(InstallArgsResolver).GetField("_default", BindingFlags.NonPublic | BindingFlags.Static);
                object original = defaultResolver.GetValue(null);
                defaultResolver.SetValue(null, new Lazy<IInstallArgsResolver>(() => new HostResolver(server.Prefixes.First().TrimEnd('/'))));
                UpdateEnv.DownloadPath = folder["dl"];
                UpdateEnv.IsUpdateManager = UpdateEnv.IsCancelled = false;
                try
                {
                    Assert.False(DownloadService.PerformDownload());
                    Assert.True(Directory.Exists(folder["dl"]), "the file list was not read");
                    Assert.False(File.Exists(folder["dl/_filelist.dat"]));
                }
                finally
                {
                    defaultResolver.SetValue(null, original);
                    server.Stop();
                }
            }
        }

        [Fact]
        public void DownloadCache_AFileWithoutHash_HasNoCacheFile()
        {
            using (var folder = new TestFolder())
            {
                Directory.CreateDirectory(folder["cache"]);

                Assert.Null(DownloadCacheService.GetDownloadCacheFileName(folder["cache"], null, "RM.config"));
            }
        }

        [Fact]
        public void SynchronousDownload_OnAThreadWithASynchronizationContext_Ends()
        {
            using (var folder = new TestFolder())
            {
                Uri url = StartTests.ServeOnce(HttpStatusCode.OK, "file bytes");
                Directory.CreateDirectory(folder.Root);
                Exception error = null;
                var thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                    try { RMSUpdateHttpClientHelper.Download(url.ToString(), folder["file"]); }
                    catch (Exception e) { error = e; }
                }) { IsBackground = true };
                thread.Start();

                Assert.True(thread.Join(20000), "the download did not end");
                Assert.Null(error);
                Assert.Equal("file bytes", File.ReadAllText(folder["file"]));
            }
        }
    }
}
