// Stand-in for WMI (System.Management), which Mono lacks. Compiled into RM.Update.exe when not building
// on Windows. ManagementObjectSearcher answers the two queries that the updater makes, from the
// machine's real state: Win32_Process from /proc (for a program that mono runs, the .exe that it runs),
// and Win32_Service from the services that the ServiceController stand-in knows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (_query.IndexOf("Win32_Service", StringComparison.OrdinalIgnoreCase) >= 0)
                return new ManagementObjectCollection(GetServices());
            if (_query.IndexOf("Win32_Process", StringComparison.OrdinalIgnoreCase) >= 0)
                return new ManagementObjectCollection(GetProcesses());
            throw new NotSupportedException(_query);
        }

        private static IEnumerable<ManagementObject> GetServices()
        {
            string folder = ServiceController.Folder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                yield break;

            foreach (string file in Directory.GetFiles(folder))
            {
                yield return new ManagementObject(new Dictionary<string, object>
                {
                    ["Name"] = Path.GetFileName(file),
                    ["PathName"] = File.ReadAllText(file).Trim(),
                });
            }
        }

        private static IEnumerable<ManagementObject> GetProcesses()
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(dir), out uint pid))
                    continue;

                string path = ReadLink(Path.Combine(dir, "exe"));
                if (path != null && Path.GetFileName(path).StartsWith("mono"))
                    path = GetManagedProgram(dir);
                if (string.IsNullOrEmpty(path))
                    continue;

                yield return new ManagementObject(new Dictionary<string, object>
                {
                    ["Name"] = Path.GetFileName(path),
                    ["ProcessId"] = pid,
                    ["ExecutablePath"] = path,
                });
            }
        }

        private static string GetManagedProgram(string dir)
        {
            try
            {
                string program = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0')
                    .Skip(1).FirstOrDefault(arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                string cwd = ReadLink(Path.Combine(dir, "cwd"));
                return program == null || cwd == null ? null : Path.GetFullPath(Path.Combine(cwd, program));
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        [DllImport("libc", EntryPoint = "readlink")]
        private static extern IntPtr NativeReadLink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            long length = NativeReadLink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }
}
