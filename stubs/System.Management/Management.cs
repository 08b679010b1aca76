// Stand-in for WMI on Windows hosts (System.Management), which Mono does not implement: every call of
// Mono's own throws NotImplementedException. It holds only the members that MyUPSMonitor calls, and it
// answers for the hosts described in the folder named by the environment variable WMI_STANDIN_HOSTS:
// one text file per host name (the host of the scope's path \\host\root\cimv2), with lines
//   IPAddress=127.0.0.1        the adapter (Win32_NetworkAdapterConfiguration)
//   IPSubnet=255.0.0.0
//   MACAddress=52:54:00:AA:BB:CC
//   Up=1                       0 once Win32_OperatingSystem's Win32Shutdown ran
//   Service.<name>=Running     each service's State (Win32_Service), set by StopService / StartService
// A host with no file, or one that is down, throws on every call that reaches it, like an unreachable host.
// The Windows hosts themselves are not rebuilt.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options;
        }

        public ManagementPath Path { get; }
        public ConnectionOptions Options { get; set; }

        /// <summary>The host file of \\host\root\cimv2; throws like an unreachable host when it has none or is down.</summary>
        internal HostFile Connect()
        {
            string host = Path.Path.TrimStart('\\').Split('\\')[0];
            // The scope's ConnectionOptions are never read, so any user name and password reach
            // the host file; real WMI refuses a remote connection whose credentials the host
            // rejects.
            HostFile file = new HostFile(System.IO.Path.Combine(Environment.GetEnvironmentVariable("WMI_STANDIN_HOSTS") ?? ".", host));
            if (!file.Exists || file["Up"] != "1")
            {
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }
            return file;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string queryString) : base(queryString) { }
    }

    public class SelectQuery : WqlObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString) { }
    }

    public class ManagementBaseObject
    {
        protected readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            // Any property name can be set in this stub; in System.Management, setting a property
            // the class does not define throws ManagementException.
            set { properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
            {
                throw new ManagementException("Not found");
            }
            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly ManagementScope scope;
        protected readonly string className;

        internal ManagementObject(ManagementScope scope, string className)
        {
            this.scope = scope;
            this.className = className;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            HostFile host = scope.Connect();
            if (className.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase) && (methodName == "StopService" || methodName == "StartService"))
            {
                string state = methodName == "StopService" ? "Stopped" : "Running";
                host["Service." + properties["Name"]] = state;
                properties["State"] = state;
                return 0u;
            }
            if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase) && methodName == "Win32Shutdown")
            {
                host["Up"] = "0";
                return 0u;
            }
            throw new ManagementException("Invalid method");
        }

        /// <summary>
        /// The in-parameters and options are ignored here, so Win32Shutdown's flags have no effect;
        /// real WMI passes them to the method, whose own return code comes back.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = InvokeMethod(methodName, new object[0]);
            return result;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path.Path)
        {
            Scope = scope;
        }

        public ManagementScope Scope { get; set; }

        public void Get()
        {
            Scope.Connect();
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Gives an empty object that accepts any name; the real call gives the method's
            // defined in-parameters.
            return new ManagementBaseObject();
        }

        public ManagementObjectCollection GetInstances()
        {
            Scope.Connect();
            // Gives one instance with no properties, whatever the class; the real call enumerates
            // every instance of the class with its properties filled.
            return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject(Scope, className) });
        }
    }

    public class ManagementObjectSearcher
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            HostFile host = scope.Connect();
            Match select = Regex.Match(query.QueryString, @"^\s*select\s+\*\s+from\s+(\w+)\s*(?:where\s+Name\s*=\s*""((?:[^""\\]|\\.)*)"")?\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query");
            }
            string className = select.Groups[1].Value;
            List<ManagementObject> found = new List<ManagementObject>();
            if (className.Equals("Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                ManagementObject adapter = new ManagementObject(scope, className);
                adapter["IPAddress"] = new[] { host["IPAddress"] };
                adapter["IPSubnet"] = new[] { host["IPSubnet"] };
                adapter["MACAddress"] = host["MACAddress"];
                found.Add(adapter);
            }
            else if (className.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
            {
                string name = Regex.Replace(select.Groups[2].Value, @"\\(.)", "$1");
                if (host["Service." + name] != null)
                {
                    ManagementObject service = new ManagementObject(scope, className);
                    service["Name"] = name;
                    service["State"] = host["Service." + name];
                    found.Add(service);
                }
            }
            else
            {
                throw new ManagementException("Invalid class");
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>One host's text file: name=value lines, read and written whole on each access.</summary>
    sealed class HostFile
    {
        static readonly object fileLock = new object();
        readonly string file;

        public HostFile(string file) { this.file = file; }

        public bool Exists => File.Exists(file);

        public string this[string name]
        {
            get
            {
                string line;
                lock (fileLock)
                {
                    line = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
                }
                return line == null ? null : line.Substring(name.Length + 1).Trim();
            }
            set
            {
                lock (fileLock)
                {
                    List<string> lines = File.ReadAllLines(file).Where(l => !l.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)).ToList();
                    lines.Add(name + "=" + value);
                    File.WriteAllLines(file, lines);
                }
            }
        }
    }
}
