// Stand-in for System.Management (Windows Management Instrumentation), whose Mono build throws
// NotImplementedException: the two Win32_Process queries of SystemUtil.checkDup, answered from
// this machine's process table under /proc. Name is the image name as Windows reports it (for a
// program run by Mono, the .exe it runs); GetOwner gives the owner's user name and the machine
// as its domain.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match byId = Regex.Match(query, @"^Select \* From Win32_Process Where ProcessID = (\d+)$", RegexOptions.IgnoreCase);
            Match byName = Regex.Match(query, @"^Select \* From Win32_Process Where Name = ""((?:[^""\\]|\\.)*)""$", RegexOptions.IgnoreCase);
            IEnumerable<ManagementObject> all = Directory.GetDirectories("/proc")
                .Select(d => Path.GetFileName(d))
                .Where(d => d.All(char.IsDigit))
                .Select(d => ManagementObject.FromPid(int.Parse(d)))
                .Where(p => p != null);
            if (byId.Success)
                return new ManagementObjectCollection(all.Where(p => (int)p["ProcessId"] == int.Parse(byId.Groups[1].Value)));
            if (byName.Success)
            {
                string name = Regex.Replace(byName.Groups[1].Value, @"\\(.)", "$1");
                return new ManagementObjectCollection(all.Where(p => string.Equals((string)p["Name"], name, StringComparison.OrdinalIgnoreCase)));
            }
            throw new ManagementException("Invalid query: " + query);
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> items)
        {
            this.items = items.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private int uid;

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        internal static ManagementObject FromPid(int pid)
        {
            try
            {
                string[] args = File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0');
                string image = Path.GetFileName(args[0]);
                if (image.StartsWith("mono"))
                {
                    // The first argument that names an assembly is the program Mono runs.
                    string program = args.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (program != null)
                        image = Path.GetFileName(program);
                }
                if (image == "")
                    image = File.ReadAllText("/proc/" + pid + "/comm").Trim();
                string uidLine = File.ReadAllLines("/proc/" + pid + "/status").First(l => l.StartsWith("Uid:"));
                var process = new ManagementObject { uid = int.Parse(uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) };
                process.properties["Name"] = image;
                process.properties["ProcessId"] = pid;
                return process;
            }
            catch (Exception)
            {
                // The process ended while it was being read.
                return null;
            }
        }

        /// <summary>
        /// Only GetOwner: fills args with the owner's user name and domain and returns 0, or 2
        /// when the owner cannot be read.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
                throw new ManagementException("Method not supported: " + methodName);
            string user = File.ReadAllLines("/etc/passwd")
                .Select(l => l.Split(':'))
                .Where(f => f.Length > 2 && f[2] == uid.ToString())
                .Select(f => f[0])
                .FirstOrDefault();
            if (user == null)
                return 2;
            args[0] = user;
            args[1] = Environment.MachineName;
            return 0;
        }
    }
}
