// Stand-in for System.Management (WMI): Mono's assembly throws NotImplementedException, and the
// Windows machines that WMI queries and commands are not here. The machines come from the text file
// that the environment variable WMI_MACHINES names, one WMI object a line:
//   host|user|password|Class|Property=Value|...
// Win32_Process.Create starts nothing: it writes the host and the command line to the console.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementScope
    {
        private readonly ConnectionOptions _options;

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Host = Regex.Match(path, @"^\\\\([^\\]*)\\root\\cimv2$", RegexOptions.IgnoreCase).Groups[1].Value;
            _options = options;
        }

        internal string Host { get; }

        public void Connect()
        {
            Objects();
        }

        /// <summary>Every object of the scope's host, after the checks that a connection makes.</summary>
        internal List<ManagementObject> Objects()
        {
            var file = Environment.GetEnvironmentVariable("WMI_MACHINES");
            var lines = file == null ? new string[0] : File.ReadAllLines(file);
            var host = lines.Select(l => l.Split('|')).Where(f => f.Length >= 4 && string.Equals(f[0], Host, StringComparison.OrdinalIgnoreCase)).ToList();
            if (host.Count == 0)
                throw new COMException("The RPC server is unavailable. (" + Host + ")");
            if (_options != null && !host.Any(f => f[1] == _options.Username && f[2] == _options.Password))
                throw new UnauthorizedAccessException("Access is denied.");
            return host.Select(f => new ManagementObject(f[3], f.Skip(4).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : null, StringComparer.OrdinalIgnoreCase))).ToList();
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, string> _properties;

        internal ManagementObject(string className, Dictionary<string, string> properties)
        {
            ClassName = className;
            _properties = properties;
        }

        internal string ClassName { get; }

        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : Component
    {
        private static readonly Regex Wql = new Regex(@"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(_query.QueryString);
            if (!match.Success)
                throw new ArgumentException("Invalid query: " + _query.QueryString);
            var className = match.Groups[1].Value;
            var value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
            return new ManagementObjectCollection(_scope.Objects().Where(o =>
                string.Equals(o.ClassName, className, StringComparison.OrdinalIgnoreCase) &&
                (!match.Groups[2].Success || string.Equals((string)o[match.Groups[2].Value], value, StringComparison.OrdinalIgnoreCase))).ToList());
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

    public class ManagementClass : Component
    {
        private readonly ManagementScope _scope;
        private readonly ManagementPath _path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _scope = scope;
            _path = path;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            _scope.Connect();
            if (_path.Path != "Win32_Process" || methodName != "Create")
                throw new ArgumentException("Invalid method: " + _path.Path + "." + methodName);
            Console.WriteLine("Win32_Process.Create on " + _scope.Host + ": " + args[0]);
            return 0;
        }
    }
}
