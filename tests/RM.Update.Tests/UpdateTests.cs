using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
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
            folder.Write("dl/temp/_filelist.dat", string.Join("\n", new[] { "a.txt", "sub/b.txt" }) + "\n" + string.Join("\n", extraListLines));
        }

        private static void AssertReplaced(TestFolder folder)
        {
            Assert.Equal("new a", File.ReadAllText(folder["app/a.txt"]));
            Assert.Equal("new b", File.ReadAllText(folder["app/sub/b.txt"]));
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

                Assert.Equal(0, folder.Run(exe, window, "TEMP=" + folder["dl/temp"], "APPID=" + folder["app/RM.exe"], "APPPATH=" + folder["app"], "ARGS=" + args, "LOG=true"));

                AssertReplaced(folder);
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
                Assert.Equal("outside", File.ReadAllText(folder["outside.txt"]));
                Assert.False(File.Exists(folder["app/UPDATE_LastVersion/../outside.txt"]));
            }
        }

        [Fact]
        public void Update_StopsAProgramRunningFromTheApplicationFolder()
        {
            using (var folder = new TestFolder())
            {
                PrepareUpdate(folder);
                File.Copy("/bin/sleep", folder["app/sleeper"]);
                SetUpdateEnv(folder, folder["app/none.exe"]);

                using (var running = Process.Start(new ProcessStartInfo(folder["app/sleeper"], "300") { UseShellExecute = false }))
                {
                    try
                    {
                        UpdateService.PerformUpdate();

                        Assert.True(running.WaitForExit(5000), "the program in APPPATH was not stopped");
                        AssertReplaced(folder);
                    }
                    finally
                    {
                        if (!running.HasExited)
                            running.Kill();
                    }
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
                folder.Write("services/svc", $"\"{folder["app/sleeper"]}\" 300");
                folder.Write("services/rmapp", $"\"{folder["app/RM.exe"]}\"");
                Environment.SetEnvironmentVariable("RMUPDATE_SERVICES", folder["services"]);
                SetUpdateEnv(folder, "rmapp", "first", "second");
                var service = new ServiceController("svc");
                try
                {
                    service.Start();
                    int before = int.Parse(File.ReadAllText(folder["services/run/svc"]));

                    UpdateService.PerformUpdate();

                    AssertReplaced(folder);
                    Assert.Equal(ServiceControllerStatus.Running, service.Status);
                    Assert.NotEqual(before, int.Parse(File.ReadAllText(folder["services/run/svc"])));
                    Assert.False(Directory.Exists("/proc/" + before), "the service was not stopped");
                    Assert.Equal("first\nsecond\n", TestFolder.WaitForFile(folder["app/RM.args.txt"]).Replace("\r", ""));
                }
                finally
                {
                    service.Stop();
                    Environment.SetEnvironmentVariable("RMUPDATE_SERVICES", null);
                }
            }
        }
    }
}
