// Stand-in for WMI (System.Management), with only the members that the program calls. The query
// "select * from Win32_Process where Property='value'" is answered from /proc. System Restore has
// nothing here: CreateRestorePoint only reports the restore point on standard error.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            Match match = Regex.Match(query.QueryString,
                @"^\s*select\s+\*\s+from\s+Win32_Process(?:\s+where\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("Query not supported here: " + query.QueryString);

            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                string stat;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    stat = File.ReadAllText(Path.Combine(dir, "stat"));
                }
                catch (IOException)
                {
                    continue; // the process ended meanwhile
                }
                // after "pid (name)" come the state and the parent's id
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                ManagementObject process = new ManagementObject();
                process["ProcessID"] = (uint)pid;
                process["ParentProcessID"] = uint.Parse(fields[1]);
                object value;
                if (!match.Groups[1].Success ||
                    (process.Properties.TryGetValue(match.Groups[1].Value, out value) && value.ToString() == match.Groups[2].Value))
                    found.Add(process);
            }
            return found;
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
            set { Properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementClass : ManagementObject
    {
        private readonly ManagementPath path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            this.path = path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (path.Path != "SystemRestore" || methodName != "CreateRestorePoint")
                throw new NotSupportedException(path.Path + "." + methodName + " is not supported here");
            Console.Error.WriteLine("System Restore stand-in: restore point \"{0}\"", inParameters["Description"]);
            return new ManagementBaseObject();
        }
    }
}
