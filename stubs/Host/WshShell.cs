// Stand-in for the Windows Script Host shell (COM class IWshRuntimeLibrary.WshShell), which Mono lacks.
// Compiled into RM.Update.exe when not building on Windows. A shortcut is saved as a small text file
// holding its target, arguments and working directory.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut { FullName = PathLink };
        }

        private class WshShortcut : IWshShortcut
        {
            public string FullName { get; set; }
            public string Arguments { get; set; }
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }

            // The slots of the COM interface's members that the updater leaves out.
            void IWshShortcut._VtblGap1_7() { }
            void IWshShortcut._VtblGap2_2() { }
            void IWshShortcut._VtblGap3_1() { }

            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FullName));
                File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory });
            }
        }
    }
}
