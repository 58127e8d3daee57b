// Stand-in for WMI (System.Management), which only Windows has; Mono's throws NotImplementedException.
// It answers "SELECT ... FROM Win32_Process [WHERE Field = value]" from this machine's processes, read from
// /proc; other classes, such as Win32_Service, have no rows here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(queryString, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*""?([^""]*?)""?\s*)?$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                // Valid WQL that this pattern does not match, such as a WHERE with AND or LIKE,
                // throws ArgumentException here. System.Management runs such queries, and reports
                // an invalid query with ManagementException.
                throw new ArgumentException("Invalid query: " + queryString);
            }
            IEnumerable<ManagementObject> rows = query.Groups[1].Value.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase)
                ? Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Select(ManagementObject.ForProcess).Where(row => row != null)
                : Enumerable.Empty<ManagementObject>();
            if (query.Groups[2].Success)
            {
                rows = rows.Where(row => string.Equals(Convert.ToString(row[query.Groups[2].Value]), query.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(rows.ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        public int Count
        {
            get { return rows.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property the row lacks gives null in this stub, unlike System.Management,
                // which throws ManagementException.
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        /// <summary>
        /// The process's row, or null when it has already exited.
        /// </summary>
        internal static ManagementObject ForProcess(string pid)
        {
            try
            {
                var row = new ManagementObject();
                string commandLine = File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ').Trim();
                string executablePath = ReadLink("/proc/" + pid + "/exe");
                row.properties["ProcessId"] = uint.Parse(pid);
                row.properties["Name"] = executablePath != null ? Path.GetFileName(executablePath) : File.ReadAllText("/proc/" + pid + "/comm").Trim();
                row.properties["ExecutablePath"] = executablePath;
                row.properties["CommandLine"] = commandLine.Length > 0 ? commandLine : null;
                return row;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }
    }
}
