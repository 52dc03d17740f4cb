// Stand-in for WMI (System.Management), with only the members that the program calls. The query
// "select * from Win32_Process where ParentProcessID='N'" is answered from /proc. System Restore has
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
                @"^select \* from Win32_Process where ParentProcessID='(\d+)'$", RegexOptions.IgnoreCase);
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
                if (fields[1] == match.Groups[1].Value)
                {
                    ManagementObject process = new ManagementObject();
                    // Only ProcessID is set, unlike a real Win32_Process object, which carries its
                    // other properties too.
                    process["ProcessID"] = (uint)pid;
                    found.Add(process);
                }
            }
            return found;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // A missing name throws KeyNotFoundException here, where WMI throws
            // ManagementException.
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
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
        }
    }

    public class ObjectGetOptions
    {
    }

    // Stands in for the SystemRestore class only.
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            Console.Error.WriteLine("System Restore stand-in: restore point \"{0}\"", inParameters["Description"]);
            // The real InvokeMethod returns out-parameters that hold ReturnValue. This object is
            // empty, so reading any name from it throws KeyNotFoundException.
            return new ManagementBaseObject();
        }
    }
}
