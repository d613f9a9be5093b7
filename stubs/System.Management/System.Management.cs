// Stand-in for System.Management (WMI), used off Windows, where the real package throws
// PlatformNotSupportedException. Only the members the sensor host calls. Queries of the form
// "SELECT p1, p2 FROM Class" are answered from the JSON file named by WMI_STANDIN_FILE:
//   { "Class": [ { "Property": value, "__PATH": "...", "__RELPATH": "..." }, ... ], ... }
// Without the file every query returns no objects. A row's path defaults to
// Class.ObjectId="<ObjectId>"; a JSON object value is an embedded object.
using System.Collections;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A property the row lacks gives null in this stub, whereas the real collection throws a
    /// ManagementException for a name the class does not define.
    /// </summary>
    public class ManagementException(string message, int errorCode) : Exception(message)
    {
        public int ErrorCode { get; } = errorCode;
    }

    public class ObjectGetOptions { }

    public class ManagementPath(string path, string relativePath)
    {
        public string Path { get; } = path;
        public string RelativePath { get; } = relativePath;
        public override string ToString() => Path;
    }

    public class PropertyData(object? value)
    {
        public object? Value { get; } = value;
    }

    public class PropertyDataCollection(JsonObject row)
    {
        public PropertyData? this[string name] =>
            row.TryGetPropertyValue(name, out var value) ? new PropertyData(ManagementBaseObject.Convert(value)) : null;
    }

    public class ManagementBaseObject : IDisposable
    {
        private protected JsonObject Row;
        internal ManagementBaseObject(JsonObject row) => Row = row;

        public object? this[string propertyName] => Properties[propertyName]?.Value;
        public PropertyDataCollection Properties => new(Row);

        internal static object? Convert(JsonNode? value) => value switch
        {
            null => null,
            JsonObject embedded => new ManagementBaseObject(embedded),
            JsonArray list => list.Select(Convert).ToArray(),
            JsonValue v when v.TryGetValue<bool>(out var b) => b,
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            JsonValue v when v.TryGetValue<long>(out var l) => l,
            JsonValue v when v.TryGetValue<ulong>(out var u) => u,
            JsonValue v => v.GetValue<double>(),
        };

        /// <summary>
        /// Dispose does nothing in this stub, while the real object releases the WMI object behind
        /// it.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string _path = "";

        internal ManagementObject(string className, JsonObject row) : base(row)
        {
            var relative = (string?)row["__RELPATH"] ?? $"{className}.ObjectId=\"{(string?)row["ObjectId"]}\"";
            Path = new ManagementPath((string?)row["__PATH"] ?? @"\\.\" + relative, relative);
        }

        public ManagementObject(string scope, string path, ObjectGetOptions? options) : base([])
        {
            _path = path;
            Path = new ManagementPath(path, path);
        }

        public ManagementPath Path { get; }

        /// <summary>Binds to the row whose path or relative path is the one given.</summary>
        public void Get()
        {
            string Tail(string p) => p.Contains(':') ? p[(p.IndexOf(':') + 1)..] : p;
            var found = StandInStore.Rows().FirstOrDefault(r =>
                new[] { r.Object.Path.Path, r.Object.Path.RelativePath }.Any(p =>
                    string.Equals(Tail(p), Tail(_path), StringComparison.OrdinalIgnoreCase)));
            Row = found.Object?.Row ?? throw new ManagementException("Not found", unchecked((int)0x80041002));
        }
    }

    public class ManagementObjectCollection(List<ManagementBaseObject> objects) : IEnumerable<ManagementBaseObject>, IDisposable
    {
        public int Count => objects.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher(string scope, string query) : IDisposable
    {
        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }

        public ManagementObjectCollection Get()
        {
            // The scope and the selected property names are ignored, so every row of the class
            // comes back with all its properties; a WHERE clause fails this match and throws here,
            // where WMI would filter by it.
            var match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ManagementException("Invalid query", unchecked((int)0x80041017));
            string className = match.Groups[2].Value;
            return new ManagementObjectCollection(StandInStore.Rows()
                .Where(r => string.Equals(r.Class, className, StringComparison.OrdinalIgnoreCase))
                .Select(r => (ManagementBaseObject)r.Object).ToList());
        }

        public void Dispose() { }
    }

    internal static class StandInStore
    {
        internal static IEnumerable<(string Class, ManagementObject Object)> Rows()
        {
            var path = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) yield break;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) yield break;
            foreach (var (className, rows) in root)
                foreach (var row in rows as JsonArray ?? [])
                    if (row is JsonObject data) yield return (className, new ManagementObject(className, data));
        }
    }
}
