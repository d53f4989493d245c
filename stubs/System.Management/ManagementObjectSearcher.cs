/*
 * Stand-in for WMI's System.Management off Windows: only what the helper calls. It answers the
 * query "SELECT ... FROM Win32_Process WHERE Name = 'a' OR Name = 'b'" from /proc, where Name is
 * /proc/N/comm and CommandLine is /proc/N/cmdline with its arguments joined by single spaces.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string[] names;

        public ManagementObjectSearcher(string query)
        {
            names = Regex.Matches(query, @"Name\s*=\s*'([^']*)'", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    var name = File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n');
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    // Empty for a process that has already ended or has no command line.
                    var args = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0');
                    found.Add(new ManagementObject(pid, args == "" ? null : args.Replace('\0', ' ')));
                }
                catch (IOException) { }   // the process ended meanwhile
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly uint processId;
        private readonly string commandLine;

        internal ManagementObject(uint processId, string commandLine)
        {
            this.processId = processId;
            this.commandLine = commandLine;
        }

        public object this[string property]
        {
            get
            {
                if (property == "ProcessId") return processId;
                if (property == "CommandLine") return commandLine;
                throw new ArgumentException("Not found", "property");
            }
        }

        public void Dispose() { }
    }
}
