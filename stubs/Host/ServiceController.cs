// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), which Mono lacks.
// Compiled into RM.Update.exe when not building on Windows. A service is a file in the folder named by
// the environment variable RMUPDATE_SERVICES: the file's name is the service's name, its text the
// PathName (the program, quoted where it has spaces, then its arguments). Start runs that program and
// records its process id under "run" in that folder; Stop asks that process to end (SIGTERM) and, as
// the service manager does, returns at once: the service is stop-pending until the process has ended.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController : IDisposable
    {
        internal static string Folder => Environment.GetEnvironmentVariable("RMUPDATE_SERVICES");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        private bool _stopRequested;

        public string ServiceName { get; }

        public string DisplayName => ServiceName;

        public ServiceControllerStatus Status
        {
            get
            {
                ReadPathName();
                if (!(ReadProcessId() is int pid && IsAlive(pid)))
                    return ServiceControllerStatus.Stopped;
                return _stopRequested ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
        }

        public void Start()
        {
            Start(new string[0]);
        }

        public void Start(string[] args)
        {
            string pathName = ReadPathName().Trim();
            int end = pathName.StartsWith("\"") ? pathName.IndexOf('"', 1) : pathName.IndexOf(' ');
            if (end < 0)
                end = pathName.Length;
            string program = pathName.Substring(0, end).Trim('"');
            string arguments = string.Join(" ", new[] { pathName.Substring(Math.Min(end + 1, pathName.Length)).Trim() }.Concat(args).Where(a => a.Length > 0));

            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ProcessIdFile));
                File.WriteAllText(ProcessIdFile, process.Id.ToString());
            }
            _stopRequested = false;
        }

        public void Stop()
        {
            ReadPathName();
            if (ReadProcessId() is int pid && IsAlive(pid))
            {
                SendSignal(pid, 15);
                _stopRequested = true;
            }
        }

        [DllImport("libc", EntryPoint = "kill")]
        private static extern int SendSignal(int pid, int signal);

        public void Refresh()
        {
        }

        public void Dispose()
        {
        }

        private string ProcessIdFile => Path.Combine(Folder, "run", ServiceName);

        private string ReadPathName()
        {
            string file = string.IsNullOrEmpty(Folder) ? null : Path.Combine(Folder, ServiceName);
            if (file == null || !File.Exists(file))
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            return File.ReadAllText(file);
        }

        private int? ReadProcessId()
        {
            return File.Exists(ProcessIdFile) && int.TryParse(File.ReadAllText(ProcessIdFile), out int pid) ? pid : (int?)null;
        }

        // A process that has ended but is not yet reaped by its parent stays in /proc as a zombie ("Z").
        private static bool IsAlive(int pid)
        {
            string stat = $"/proc/{pid}/stat";
            try
            {
                return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
