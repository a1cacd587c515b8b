/*
 * Checks how the updater starts: a full run under mono with no APPPATH, parsing of command-line
 * parameters into the static UpdateEnv fields, the resolver chain for the install host, and
 * reading an alias name from an HTTP reply. UpdateEnv keeps its values between tests, so each
 * parsing test clears it first with ResetArguments. TraceLines captures Trace output so log text
 * can be asserted, and ServeOnce gives each HTTP test its own one-shot local server.
 */
using GARMEREL.Update.Apis;
using GARMEREL.Update.InstallArgs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GARMEREL.Update.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel; UpdateTests uses the same name
    /// because both classes write the static UpdateEnv fields.
    /// </summary>
    [Collection("UpdateEnv")]
    public class StartTests
    {
        /// <summary>
        /// Keeps only what arrives through WriteLine, since Write is ignored. The list is locked
        /// because Trace can be written from other threads, and UpdateTests reuses this listener.
        /// </summary>
        internal class TraceLines : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
        }

        private class Resolver : IInstallArgsResolver
        {
            private readonly string _host;
            /// <summary>
            /// Counts GetHost calls so a test can show which resolvers in a chain were asked.
            /// </summary>
            public int Calls;
            public Resolver(string host) { _host = host; }
            public string GetHost() { Calls++; return _host; }
            public string GetAliasName() => null;
        }

        private static void ResetArguments()
        {
            // Everything goes back to null or false, so a value left by an earlier test cannot
            // make an assertion pass.
            UpdateEnv.DownloadPath = UpdateEnv.ApplicationId = UpdateEnv.ApplicationPath = null;
            UpdateEnv.ApplicationArgs = null;
            UpdateEnv.LogEnabled = false;
        }

        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void Updater_WithoutAppPath_ChangesNothingAndEnds()
        {
            using (var folder = new TestFolder())
            {
                string exe = folder.CopyUpdater();
                string app = folder.CopyFromBin("RM.exe", "app/RM.exe");
                folder.Write("app/a.txt", "old");
                folder.Write("temp/a.txt", "new");
                folder.Write("temp/_filelist.dat", "a.txt\n");

                // APPPATH is left out. The run still ends with exit code 0, and the asserts below
                // show there are no application arguments file, no desktop folder under HOME, no
                // replaced file and no backup folder, only the error line in the log.
                Assert.Equal(0, folder.Run(exe, false, "TEMP=" + folder["temp"], "APPID=" + app, "LOG=true"));

                Assert.False(File.Exists(folder["app/RM.args.txt"]));
                Assert.False(Directory.Exists(folder["home/Desktop"]));
                Assert.Equal("old", File.ReadAllText(folder["app/a.txt"]));
                Assert.False(Directory.Exists(folder["app/UPDATE_LastVersion"]));
                Assert.Contains("Invalid updater parameters!", File.ReadAllText(folder["updater/_updatelog.txt"]));
            }
        }

        [Fact]
        public void ParseArguments_ReadsEveryParameter_WithOrWithoutPrefix()
        {
            ResetArguments();

            // The leading / and -, and a lower-case name, are accepted. ARGS is Base64 text split
            // on '|', so "one|two words" gives two entries and the second keeps its space.
            // IGNORED, which has no '=', is skipped without making the result false.
            bool valid = UpdateEnv.ParseArguments(new[] { "/TEMP=/tmp/new", "-appid=RM.exe", "APPPATH=/opt/rm", "ARGS=" + Base64("one|two words"), "LOG=True", "IGNORED" });

            Assert.True(valid);
            Assert.Equal("/tmp/new", UpdateEnv.DownloadPath);
            Assert.Equal("RM.exe", UpdateEnv.ApplicationId);
            Assert.Equal("/opt/rm", UpdateEnv.ApplicationPath);
            Assert.Equal(new[] { "one", "two words" }, UpdateEnv.ApplicationArgs);
            Assert.True(UpdateEnv.LogEnabled);
        }

        [Fact]
        public void ParseArguments_BadArgs_IsLoggedAndTheRestStillParses()
        {
            ResetArguments();
            var trace = new TraceLines();
            Trace.Listeners.Add(trace);
            try
            {
                // Bad Base64 in ARGS leaves ApplicationArgs null and writes the error line to
                // Trace, yet TEMP and APPID after it are still read.
                bool valid = UpdateEnv.ParseArguments(new[] { "ARGS=not base64!", "TEMP=/tmp/new", "APPID=RM.exe", "APPPATH=" });

                Assert.False(valid);
                Assert.Null(UpdateEnv.ApplicationArgs);
                Assert.Equal("/tmp/new", UpdateEnv.DownloadPath);
                Assert.Equal("RM.exe", UpdateEnv.ApplicationId);
                Assert.Contains(trace.Lines, line => line.Contains("OCORREU UM ERRO CONVERTENDO OS ARGUMENTOS DA LINHA DE COMANDO."));
            }
            finally
            {
                Trace.Listeners.Remove(trace);
            }
        }

        [Fact]
        public void InstallArgsResolver_FirstNonBlankAnswerWins_LaterOnesAreNotAsked()
        {
            var blank = new Resolver(" ");
            var first = new Resolver("http://first");
            var later = new Resolver("http://later");

            Assert.Equal("http://first", new InstallArgsResolver(new[] { blank, first, later }).GetHost());
            Assert.Equal(1, blank.Calls);
            Assert.Equal(0, later.Calls);
        }

        /// <summary>
        /// A local HTTP listener that answers one request with the given status and body.
        /// </summary>
        internal static Uri ServeOnce(HttpStatusCode status, string body)
        {
            // HttpListener answers only on the prefix added here. After the single request the
            // background task closes the response and stops the listener, so the Uri serves one
            // request only.
            var listener = new HttpListener();
            string prefix = $"http://localhost:{TestFolder.FreePort()}/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.StatusCode = (int)status;
                byte[] data = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
                listener.Stop();
            });
            return new Uri(prefix);
        }

        [Theory]
        [InlineData("<string xmlns=\"http://tempuri.org/\">GARMEREL</string>", "GARMEREL")]
        [InlineData("", null)]
        public void GetAliasName_ReadsTheRootElementText(string body, string expected)
        {
            using (var client = new HttpClient())
                Assert.Equal(expected, client.GetAliasName(ServeOnce(HttpStatusCode.OK, body)));
        }

        [Fact]
        public void GetAliasName_NonSuccessStatus_Throws()
        {
            using (var client = new HttpClient())
                Assert.Throws<Exception>(() => client.GetAliasName(ServeOnce(HttpStatusCode.NotFound, "<string>GARMEREL</string>")));
        }
    }
}
