using System.IO;
using System.Linq;
using Xunit;

namespace GARMEREL.Update.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// The server's folder: the application stand-in as RM.exe, a file at the top and one in a subfolder.
        /// </summary>
        private static void PrepareServer(TestFolder folder)
        {
            folder.CopyFromBin("RM.exe", "server/RM.exe");
            folder.Write("server/d.txt", "top file");
            folder.Write("server/sub/c.txt", "file in a subfolder");
        }

        /// <summary>
        /// Starts RM.Update.exe, named after the server as "RM.Update localhost..PORT.exe" (or another token), with the window.
        /// </summary>
        private static void Install(TestFolder folder, UpdateServerProcess server, string app, string token = "localhost..")
        {
            string exe = folder.CopyUpdater($"RM.Update {token}{server.Port}.exe");
            Assert.Equal(0, folder.Run(exe, true, "APPPATH=" + folder[app], "TEMP=" + folder[app + "-download"], "APPID=" + folder[app + "/RM.exe"], "LOG=true"));
        }

        [Theory]
        [InlineData(false, "localhost..", "wsUpdate/Download/")]
        [InlineData(true, "localhost..", "api/v1/RMSUpdate/Download/")]
        [InlineData(false, "http-localhost..", "wsUpdate/Download/")]
        public void Install_FromTheServer_PlacesEveryFile_StartsTheApplication_AndRegistersIt(bool updateManager, string token, string downloadRoute)
        {
            using (var folder = new TestFolder())
            {
                PrepareServer(folder);
                using (var server = new UpdateServerProcess(folder, folder["server"], updateManager ? new[] { "--alias", "GARMEREL", "--update-manager" } : new[] { "--alias", "GARMEREL" }))
                {
                    Install(folder, server, "app", token);

                    foreach (string file in new[] { "RM.exe", "d.txt", "sub/c.txt" })
                    {
                        Assert.Equal(File.ReadAllBytes(folder["server/" + file]), File.ReadAllBytes(folder["app/" + file]));
                        Assert.Contains("GET " + downloadRoute + file, server.Output);
                    }
                }

                Assert.Equal("ALIASFILTER=GARMEREL\ncanUpdateFastClientHash=true\n", TestFolder.WaitForFile(folder["app/RM.args.txt"]).Replace("\r", ""));
                Assert.Contains(folder["app/RM.exe"], File.ReadAllText(folder["home/.mono/registry/CurrentUser/software/classes/rmexe/shell/open/command/values.xml"]));
                Assert.Contains("URL Protocol", File.ReadAllText(folder["home/.mono/registry/CurrentUser/software/classes/rmexe/values.xml"]));
                Assert.Contains("TargetPath=" + folder["app/RM.exe"], File.ReadAllText(folder["home/Desktop/RM.lnk"]));
            }
        }

        [Fact]
        public void Install_WithADownloadCache_FillsIt_ThenTakesFilesFromIt_AndReplacesAStaleOne()
        {
            using (var folder = new TestFolder())
            {
                PrepareServer(folder);
                Directory.CreateDirectory(folder["cache/sub"]);
                using (var server = new UpdateServerProcess(folder, folder["server"], "--alias", "GARMEREL", "--cache", folder["cache"]))
                {
                    Install(folder, server, "app");

                    string log = File.ReadAllText(folder["updater/_updatelog.txt"]);
                    string[] cached = Directory.GetFiles(folder["cache"], "*", SearchOption.AllDirectories);
                    Assert.Equal(3, cached.Length);
                    foreach (string file in cached)
                        Assert.Contains("ARQUIVO DE CACHE NÃO EXISTE. ELE SERÁ BAIXADO DO SERVIDOR DE ATUALIZAÇÃO: " + file.Replace(folder["cache/sub/"], folder["cache/sub\\"]), log);

                    string stale = cached.Single(file => Path.GetFileName(file).StartsWith("d.txt."));
                    File.WriteAllText(stale, "stale file");
                    Directory.Delete(folder["updater"], true);

                    Install(folder, server, "app2");

                    log = File.ReadAllText(folder["updater/_updatelog.txt"]);
                    Assert.Contains("ARQUIVO DE CACHE DESATUALIZADO. BAIXANDO DO SERVIDOR DE ATUALIZAÇÃO: " + stale, log);
                    Assert.Equal("top file", File.ReadAllText(folder["app2/d.txt"]));
                    Assert.Equal("file in a subfolder", File.ReadAllText(folder["app2/sub/c.txt"]));
                    Assert.Equal(File.ReadAllBytes(folder["server/RM.exe"]), File.ReadAllBytes(folder["app2/RM.exe"]));
                    Assert.Single(log.Split('\n'), line => line.Contains("ARQUIVO DE CACHE"));
                    string[] requests = server.Output.Split('\n');
                    Assert.Equal(2, requests.Count(line => line.Trim() == "GET wsUpdate/Download/d.txt"));
                    Assert.Single(requests, line => line.Trim() == "GET wsUpdate/Download/RM.exe");
                }
            }
        }
    }
}
