/*
 * Runs the update that copies the files named in _filelist.dat from the download folder into the
 * application folder and keeps the replaced files in UPDATE_LastVersion. One theory runs
 * RM.Update.exe under mono with command-line parameters. Each of the other tests sets the static
 * UpdateEnv fields through SetUpdateEnv and calls UpdateService.PerformUpdate in this process.
 * Every test builds the same two-file layout with PrepareUpdate. The tests cover a list line that
 * leaves the folder, running programs, services listed in the RMUPDATE_SERVICES folder, and
 * failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GARMEREL.Update.Tests
{
    [Collection("UpdateEnv")]
    public class UpdateTests
    {
        /// <summary>
        /// APPPATH (app) with older files and the application stand-in; TEMP (dl/temp) with the new files and _filelist.dat.
        /// </summary>
        private static void PrepareUpdate(TestFolder folder, params string[] extraListLines)
        {
            folder.CopyFromBin("RM.exe", "app/RM.exe");
            folder.Write("app/a.txt", "old a");
            folder.Write("app/sub/b.txt", "old b");
            folder.Write("dl/temp/a.txt", "new a");
            folder.Write("dl/temp/sub/b.txt", "new b");
            // With no extra lines the list is "a.txt\nsub/b.txt\n"; with "../outside.txt" it is
            // "a.txt\nsub/b.txt\n../outside.txt", the last line without a newline.
            folder.Write("dl/temp/_filelist.dat", string.Join("\n", new[] { "a.txt", "sub/b.txt" }) + "\n" + string.Join("\n", extraListLines));
        }

        private static void AssertReplaced(TestFolder folder)
        {
            Assert.Equal("new a", File.ReadAllText(folder["app/a.txt"]));
            Assert.Equal("new b", File.ReadAllText(folder["app/sub/b.txt"]));
            // Backups keep the relative path, so sub/b.txt is saved as
            // UPDATE_LastVersion/sub/b.txt.
            Assert.Equal("old a", File.ReadAllText(folder["app/UPDATE_LastVersion/a.txt"]));
            Assert.Equal("old b", File.ReadAllText(folder["app/UPDATE_LastVersion/sub/b.txt"]));
        }

        /// <summary>
        /// Sets UpdateEnv as Main does for an update, with a short wait, for a run in this process.
        /// </summary>
        private static void SetUpdateEnv(TestFolder folder, string applicationId, params string[] applicationArgs)
        {
            UpdateEnv.DownloadPath = folder["dl/temp"];
            UpdateEnv.ApplicationPath = folder["app"];
            UpdateEnv.ApplicationId = applicationId;
            UpdateEnv.ApplicationArgs = applicationArgs;
            // Both flags are reset because UpdateEnv is static and an earlier test may have left
            // them set.
            UpdateEnv.IsInstall = UpdateEnv.IsCancelled = false;
            UpdateEnv.ProcessWaitTime = 200;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Update_ReplacesFiles_KeepsBackups_AndStartsTheApplication(bool window)
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                string exe = folder.CopyUpdater();
                string args = Convert.ToBase64String(Encoding.UTF8.GetBytes("first|second"));

                // ARGS carries "first|second" in Base64. The run must end with exit code 0 both
                // with and without DISPLAY.
                Assert.Equal(0, folder.Run(exe, window, "TEMP=" + folder["dl/temp"], "APPID=" + folder["app/RM.exe"], "APPPATH=" + folder["app"], "ARGS=" + args, "LOG=true"));

                AssertReplaced(folder);
                // RM.args.txt holds the arguments RM.exe received, one per line. After the two
                // from ARGS come ALIASFILTER=GARMEREL and canUpdateFastClientHash=true.
                // WaitForFile allows for the file being written after the updater ends, and
                // dropping \r makes the check independent of line endings.
                Assert.Equal("first\nsecond\nALIASFILTER=GARMEREL\ncanUpdateFastClientHash=true\n", TestFolder.WaitForFile(folder["app/RM.args.txt"]).Replace("\r", ""));
                string log = File.ReadAllText(folder["updater/_updatelog.txt"]);
                Assert.Contains("ApplicationPath: " + folder["app"], log);
                Assert.Contains("Atualizando o arquivo: sub/b.txt", log);
                Assert.Contains("TÉRMINO DA ATUALIZAÇÃO DO SISTEMA.", log);
            }
        }

        [Fact]
        public void Update_RefusesAListLineThatLeavesTheApplicationFolder()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder, "../outside.txt");
                folder.Write("dl/outside.txt", "from temp");
                folder.Write("outside.txt", "outside");
                SetUpdateEnv(folder, folder["app/none.exe"]);

                UpdateService.PerformUpdate();

                AssertReplaced(folder);
                // "../outside.txt" under dl/temp names dl/outside.txt and, under app, the file one
                // level above it. That file keeps its text, so nothing was copied out of the
                // application folder.
                Assert.Equal("outside", File.ReadAllText(folder["outside.txt"]));
                // This path resolves to app/outside.txt, where a backup of that file would land.
                Assert.False(File.Exists(folder["app/UPDATE_LastVersion/../outside.txt"]));
            }
        }

        [Fact]
        public void Update_StopsAProgramRunningFromTheApplicationFolder_AndNoneFromASiblingFolder()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                // A copy of /bin/sleep makes the running program's executable live inside the
                // application folder.
                File.Copy("/bin/sleep", folder["app/sleeper"]);
                Directory.CreateDirectory(folder["app-other"]);
                // "app-other" begins with the same characters as "app", so a program here shows
                // whether only the application folder itself is matched.
                File.Copy("/bin/sleep", folder["app-other/sleeper"]);
                SetUpdateEnv(folder, folder["app/none.exe"]);

                using (var running = Process.Start(new ProcessStartInfo(folder["app/sleeper"], "300") { UseShellExecute = false }))
                using (var other = Process.Start(new ProcessStartInfo(folder["app-other/sleeper"], "300") { UseShellExecute = false }))
                {
                    try
                    {
                        UpdateService.PerformUpdate();

                        Assert.True(running.WaitForExit(5000), "the program in APPPATH was not stopped");
                        Assert.False(other.HasExited, "a program of another folder was stopped");
                        AssertReplaced(folder);
                    }
                    finally
                    {
                        foreach (var process in new[] { running, other })
                            if (!process.HasExited)
                                process.Kill();
                    }
                }
            }
        }

        [Fact]
        public void Update_GivesUp_WhenAProgramIsStillRunningAfterTheKill()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                File.Copy("/bin/sleep", folder["app/respawned"]);
                SetUpdateEnv(folder, folder["app/none.exe"]);

                // Started again as soon as it ends, from outside the folder.
                using (var supervisor = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"exec 2> /dev/null; while :; do '{folder["app/respawned"]}' 300; done\"") { UseShellExecute = false }))
                {
                    try
                    {
                        // Waits up to 10 seconds for the shell to start the first "respawned"
                        // process.
                        for (int i = 0; i < 100 && Process.GetProcessesByName("respawned").Length == 0; i++)
                            System.Threading.Thread.Sleep(100);

                        // PerformUpdate runs on a task, so a hang fails the test after 30 seconds.
                        // The program is back after the kill, so a.txt must keep its old text.
                        Assert.True(Task.Run(UpdateService.PerformUpdate).Wait(30000), "the update did not end");
                        Assert.Equal("old a", File.ReadAllText(folder["app/a.txt"]));
                    }
                    finally
                    {
                        // The shell is killed first so its loop starts no more copies; then the
                        // remaining "respawned" processes are ended.
                        supervisor.Kill();
                        supervisor.WaitForExit();
                        foreach (var process in Process.GetProcessesByName("respawned"))
                            process.Kill();
                    }
                }
            }
        }

        [Fact]
        public void Update_WhenTheFilesCannotBeReplaced_DoesNotStartTheApplication()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                // A file at the backup folder's path keeps UPDATE_LastVersion from being created
                // as a folder.
                folder.Write("app/UPDATE_LastVersion", "a file where the backup folder goes");
                SetUpdateEnv(folder, folder["app/RM.exe"]);
                var trace = new StartTests.TraceLines();
                Trace.Listeners.Add(trace);
                try
                {
                    UpdateService.PerformUpdate();

                    Assert.Equal("old a", File.ReadAllText(folder["app/a.txt"]));
                    // The test reads the absence of a Trace line ending with StrTerminatingUpdate
                    // as the application not having been started.
                    Assert.DoesNotContain(trace.Lines, line => line.EndsWith(Properties.Resources.StrTerminatingUpdate));
                }
                finally
                {
                    Trace.Listeners.Remove(trace);
                }
            }
        }

        [Fact]
        public void Update_StopsAndRestartsServices_AndStartsAServiceApplicationWithItsArgs()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                File.Copy("/bin/sleep", folder["app/sleeper"]);
                // Each file name is a service name and its text a quoted command line. svc runs
                // the sleeper from the application folder and rmapp runs RM.exe.
                folder.Write("services/svc", $"\"{folder["app/sleeper"]}\" 300");
                folder.Write("services/rmapp", $"\"{folder["app/RM.exe"]}\"");
                Environment.SetEnvironmentVariable("RMUPDATE_SERVICES", folder["services"]);
                SetUpdateEnv(folder, "rmapp", "first", "second");
                var service = new ServiceController("svc");
                try
                {
                    service.Start();
                    // services/run/svc holds the service's process id. A new id after the update,
                    // with /proc/<old id> gone, shows the service was stopped and started again.
                    int before = int.Parse(File.ReadAllText(folder["services/run/svc"]));

                    UpdateService.PerformUpdate();

                    AssertReplaced(folder);
                    Assert.Equal(ServiceControllerStatus.Running, service.Status);
                    Assert.NotEqual(before, int.Parse(File.ReadAllText(folder["services/run/svc"])));
                    Assert.False(Directory.Exists("/proc/" + before), "the service was not stopped");
                    // Started through the rmapp service, RM.exe receives only the two given
                    // arguments, without the extra lines of the mono run.
                    Assert.Equal("first\nsecond\n", TestFolder.WaitForFile(folder["app/RM.args.txt"]).Replace("\r", ""));
                }
                finally
                {
                    service.Stop();
                    // The variable is process-wide, so it is cleared for the tests that run after
                    // this one.
                    Environment.SetEnvironmentVariable("RMUPDATE_SERVICES", null);
                }
            }
        }

        [Fact]
        public void Update_GoesOn_WhenAServiceStaysStopPending()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                File.Copy("/bin/sh", folder["app/stubborn"]);
                // The copied shell ignores TERM and execs sleep, so the service process keeps its
                // id and does not end when asked to stop.
                folder.Write("services/svc", $"\"{folder["app/stubborn"]}\" -c \"trap '' TERM; exec sleep 300\"");
                Environment.SetEnvironmentVariable("RMUPDATE_SERVICES", folder["services"]);
                SetUpdateEnv(folder, folder["app/none.exe"]);
                new ServiceController("svc").Start();
                try
                {
                    // The update must end within 30 seconds and still replace the files while the
                    // service is stuck stopping.
                    Assert.True(Task.Run(UpdateService.PerformUpdate).Wait(30000), "the update did not end");
                    AssertReplaced(folder);
                }
                finally
                {
                    // The id in services/run/svc is now the sleep started by exec, killed here
                    // because it ignores TERM.
                    Process.GetProcessById(int.Parse(File.ReadAllText(folder["services/run/svc"]))).Kill();
                    Environment.SetEnvironmentVariable("RMUPDATE_SERVICES", null);
                }
            }
        }
    }
}
