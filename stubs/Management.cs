// Stand-in for WMI (System.Management): instances come from a repository in the stand-ins' data folder.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WinStore.Stubs;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        public void Connect()
        {
            if (!Directory.Exists(Repository.Folder(Path)))
            {
                throw new ManagementException("Invalid namespace " + Path);
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        internal string QueryString { get; }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex _wql = new(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*[""'](.*)[""'])?\s*$", RegexOptions.IgnoreCase);
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>
        /// Only a SELECT over one class, with at most one Property = 'value' condition compared
        /// case-insensitively as text, is understood here. The property list is ignored, so every
        /// stored property comes back. System.Management accepts the rest of WQL, which this stub
        /// rejects as an invalid query.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = _wql.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query " + _query.QueryString);
            }

            var instances = Repository.Instances(_scope.Path, match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                instances = instances.Where(i => i.TryGetValue(match.Groups[2].Value, out var value)
                    && string.Equals(value.ToString(), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            }

            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementClass
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var separator = _path.LastIndexOf(':');
            return new ManagementObjectCollection(Repository.Instances(_path.Substring(0, separator), _path.Substring(separator + 1)));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _instances;

        internal ManagementObjectCollection(IEnumerable<IDictionary<string, object>> instances)
        {
            _instances = instances.Select(i => new ManagementObject(i)).ToList();
        }

        public ManagementObjectEnumerator GetEnumerator() => new(_instances.GetEnumerator());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public sealed class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly IEnumerator<ManagementObject> _inner;

            internal ManagementObjectEnumerator(IEnumerator<ManagementObject> inner)
            {
                _inner = inner;
            }

            public ManagementBaseObject Current => _inner.Current;

            object IEnumerator.Current => Current;

            public bool MoveNext() => _inner.MoveNext();

            public void Reset() => _inner.Reset();

            public void Dispose() => _inner.Dispose();
        }
    }

    public class ManagementBaseObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName) =>
            _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found " + propertyName);
    }

    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// The path constructor below looks the instance up at once and throws when none matches.
        /// System.Management binds lazily instead, so an unknown path fails there only when a
        /// property or method is first used.
        /// </summary>
        private static readonly Regex _objectPath = new(@"^(.+):(\w+)\.(\w+)=[""'](.*)[""']$");

        /// <summary>
        /// Binds to the instance named by an object path such as NAMESPACE:Class.Key='value'.
        /// </summary>
        public ManagementObject(string path) : base(Find(_objectPath.Match(path)) ?? throw new ManagementException("Not found " + path))
        {
        }

        internal ManagementObject(IDictionary<string, object> properties) : base(properties)
        {
        }

        private static IDictionary<string, object> Find(Match path) => !path.Success ? null :
            Repository.Instances(path.Groups[1].Value, path.Groups[2].Value).FirstOrDefault(i => i.TryGetValue(path.Groups[3].Value, out var value)
                && string.Equals(value.ToString(), path.Groups[4].Value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A file per class under the folder of its namespace, an instance per line of tab-separated
    /// Name[:cimtype]=value properties; uint32, uint16 and boolean values keep their CIM type.
    /// </summary>
    internal static class Repository
    {
        internal static string Folder(string path) =>
            StubData.PathOf("wmi", path.Replace(@"\\.\", "").Replace('\\', '/').ToLowerInvariant());

        internal static IEnumerable<IDictionary<string, object>> Instances(string path, string className)
        {
            var file = System.IO.Path.Combine(Folder(path), className.ToLowerInvariant());
            if (!File.Exists(file))
            {
                throw new ManagementException("Invalid class " + className);
            }

            return File.ReadAllLines(file).Where(l => l.Length > 0).Select(Parse).ToList();
        }

        private static IDictionary<string, object> Parse(string line)
        {
            var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in line.Split('\t').Select(p => Regex.Match(p, "^([^:=]+)(?::([^=]+))?=(.*)$")))
            {
                var text = property.Groups[3].Value;
                properties[property.Groups[1].Value] = property.Groups[2].Value switch
                {
                    "uint32" => uint.Parse(text),
                    "uint16" => ushort.Parse(text),
                    "boolean" => bool.Parse(text),
                    _ => text,
                };
            }

            return properties;
        }
    }
}
