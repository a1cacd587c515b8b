/*
 * Gives each test its own folder under the system temp path and runs the built programs in it
 * under mono. TestFolder copies files from the folder of the test assembly, starts processes with
 * HOME inside the test folder, and deletes the folder on Dispose. UpdateServerProcess uses Start
 * and FreePort to run UpdateServer.exe on a loopback port and records its standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GARMEREL.Update.Tests
{
    /// <summary>
    /// A temporary folder for one test, and the programs of the build started in it under mono.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        public static readonly string BinPath = Path.GetDirectoryName(typeof(TestFolder).Assembly.Location);

        /// <summary>
        /// A new GUID in "N" format (32 hex digits, no hyphens) keeps the folder of each TestFolder
        /// apart from every other.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "rmupdate-" + Guid.NewGuid().ToString("N"));

        public string this[string relativePath] => Path.Combine(Root, relativePath);

        public string Write(string relativePath, string text)
        {
            // Parent folders are created first, so a path such as "dl/temp/sub/b.txt" needs no
            // separate setup.
            Directory.CreateDirectory(Path.GetDirectoryName(this[relativePath]));
            File.WriteAllText(this[relativePath], text);
            return this[relativePath];
        }

        public string CopyFromBin(string fileName, string relativePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[relativePath]));
            File.Copy(Path.Combine(BinPath, fileName), this[relativePath]);
            return this[relativePath];
        }

        /// <summary>
        /// RM.Update.exe with its libraries and config, copied into "updater" under the given name.
        /// </summary>
        public string CopyUpdater(string exeName = "RM.Update.exe")
        {
            foreach (string dll in Directory.GetFiles(BinPath, "*.dll"))
                CopyFromBin(Path.GetFileName(dll), Path.Combine("updater", Path.GetFileName(dll)));
            // The config is renamed to match exeName, since the runtime looks for "<exe
            // name>.config" beside the program.
            CopyFromBin("RM.Update.exe.config", Path.Combine("updater", exeName + ".config"));
            return CopyFromBin("RM.Update.exe", Path.Combine("updater", exeName));
        }

        /// <summary>
        /// Starts a program under mono with HOME in this folder; DISPLAY (the window) only when asked.
        /// </summary>
        public Process Start(string exe, bool window, string[] args, bool redirect = false)
        {
            // Each argument is wrapped in double quotes, so a folder path with spaces stays one
            // argument.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
            };
            // With HOME inside the test folder, anything written under the user's home, such as
            // home/Desktop, stays inside it. MONO_IOMAP=all has mono match file paths regardless
            // of case.
            info.EnvironmentVariables["HOME"] = this["home"];
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A windowed run needs the inherited DISPLAY already set; otherwise DISPLAY is removed
            // so the program runs with no X server.
            if (window)
                Assert.False(string.IsNullOrEmpty(info.EnvironmentVariables["DISPLAY"]), "DISPLAY must name an X server (Xvfb)");
            else
                info.EnvironmentVariables.Remove("DISPLAY");
            return Process.Start(info);
        }

        public int Run(string exe, bool window, params string[] args)
        {
            using (var process = Start(exe, window, args))
            {
                // Fails the test after 120000 ms, two minutes.
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return process.ExitCode;
            }
        }

        public static string WaitForFile(string path)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, then waits 200 ms more so a
            // writer can finish the file. If the file never appears, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped so the caller
            // can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // An IOException, such as one from a file still held open, leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The update server stand-in (stubs/UpdateServer) on a free localhost port, serving a folder.
    /// </summary>
    internal sealed class UpdateServerProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public readonly int Port = TestFolder.FreePort();

        public UpdateServerProcess(TestFolder folder, string servedFolder, params string[] options)
        {
            var started = new ManualResetEventSlim();
            _process = folder.Start(Path.Combine(TestFolder.BinPath, "UpdateServer.exe"), false,
                new[] { $"http://localhost:{Port}/", servedFolder }.Concat(options).ToArray(), redirect: true);
            // Output arrives on another thread. The first line starting with "Listening" releases
            // the wait below, and e.Data is null once the stream ends.
            _process.OutputDataReceived += (sender, e) =>
            {
                lock (_output) _output.AppendLine(e.Data);
                if (e.Data != null && e.Data.StartsWith("Listening"))
                    started.Set();
            };
            _process.BeginOutputReadLine();
            // Gives the server 30 seconds to report that it is listening.
            Assert.True(started.Wait(30000), "the update server did not start");
        }

        /// <summary>
        /// One line a request: "GET path".
        /// </summary>
        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
