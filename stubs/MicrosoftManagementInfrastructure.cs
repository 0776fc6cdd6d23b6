// Stand-in for Microsoft.Management.Infrastructure (CIM/WMI): the members system-restore calls, serving the
// SystemRestore class of root\default. Restore points are kept one JSON file each under
// $HOST_STANDIN/SystemRestore, beside state.json (enabled, last sequence number, last restore status).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Management.Infrastructure;

[Flags]
internal enum CimFlags
{
    None = 0,
    In = 0x10000000
}

internal sealed class CimProperty
{
    public CimProperty(string name, object? value) => (Name, Value) = (name, value);

    public string Name { get; }
    public object? Value { get; }
}

internal sealed class CimKeyedCollection : IEnumerable<CimProperty>
{
    private readonly Dictionary<string, CimProperty> items = new(StringComparer.OrdinalIgnoreCase);

    public CimProperty this[string name] => items.TryGetValue(name, out var item) ? item : null!;

    public void Add(CimProperty item) => items[item.Name] = item;

    public IEnumerator<CimProperty> GetEnumerator() => items.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class CimInstance
{
    public CimKeyedCollection CimInstanceProperties { get; } = new();
}

internal sealed class CimMethodParameter
{
    public string Name { get; private init; } = "";
    public object? Value { get; private init; }

    /// <summary>
    /// The flags argument is ignored in this stub, so the parameter keeps no CimFlags, unlike the
    /// library's Create, which records them on the parameter.
    /// </summary>
    public static CimMethodParameter Create(string name, object? value, CimFlags flags) => new() { Name = name, Value = value };
}

internal sealed class CimMethodParametersCollection : IEnumerable<CimMethodParameter>
{
    private readonly List<CimMethodParameter> items = new();

    public CimMethodParameter? this[string name] => items.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Add(CimMethodParameter parameter) => items.Add(parameter);

    public IEnumerator<CimMethodParameter> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class CimMethodResult
{
    public CimProperty ReturnValue { get; init; } = null!;
}

internal sealed class CimException : Exception
{
    public CimException(string message) : base(message)
    {
    }
}

internal sealed class CimSession : IDisposable
{
    private const uint ErrorFileNotFound = 2;
    private const uint ErrorServiceDisabled = 1058;

    private sealed class State
    {
        public bool Enabled { get; set; } = true;
        public int LastSequenceNumber { get; set; }
        public uint LastRestoreStatus { get; set; }
    }

    private sealed class Point
    {
        public int SequenceNumber { get; set; }
        public string Description { get; set; } = "";
        public uint RestorePointType { get; set; }
        public uint EventType { get; set; }
        public string CreationTime { get; set; } = "";
    }

    /// <summary>
    /// Only the local computer (null) is served.
    /// </summary>
    public static CimSession Create(string? computerName) =>
        computerName == null ? new CimSession() : throw new CimException($"computer '{computerName}' cannot be reached");

    private static string Folder => lw.log.HostStandIn.Folder("SystemRestore");

    /// <summary>
    /// The query dialect is ignored here, and only a bare SELECT * FROM SystemRestore is answered,
    /// with every stored point returned as an instance; the library evaluates the full query in the
    /// given dialect.
    /// </summary>
    public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression)
    {
        var match = Regex.Match(queryExpression, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        CheckClass(namespaceName, match.Success ? match.Groups[1].Value : queryExpression);
        foreach (var point in Points().OrderBy(p => p.SequenceNumber))
        {
            var instance = new CimInstance();
            instance.CimInstanceProperties.Add(new CimProperty("SequenceNumber", (uint)point.SequenceNumber));
            instance.CimInstanceProperties.Add(new CimProperty("Description", point.Description));
            instance.CimInstanceProperties.Add(new CimProperty("RestorePointType", point.RestorePointType));
            instance.CimInstanceProperties.Add(new CimProperty("EventType", point.EventType));
            instance.CimInstanceProperties.Add(new CimProperty("CreationTime", point.CreationTime));
            yield return instance;
        }
    }

    public CimMethodResult InvokeMethod(string namespaceName, string className, string methodName, CimMethodParametersCollection methodParameters)
    {
        CheckClass(namespaceName, className);
        var state = Read<State>(StateFile) ?? new State();
        uint result = 0;
        switch (methodName.ToLowerInvariant())
        {
            case "createrestorepoint":
                if (!state.Enabled)
                {
                    result = ErrorServiceDisabled;
                    break;
                }
                var point = new Point
                {
                    SequenceNumber = ++state.LastSequenceNumber,
                    Description = methodParameters["Description"]?.Value?.ToString() ?? "",
                    RestorePointType = Convert.ToUInt32(methodParameters["RestorePointType"]?.Value),
                    EventType = Convert.ToUInt32(methodParameters["EventType"]?.Value),
                    CreationTime = DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff'+000'", CultureInfo.InvariantCulture)
                };
                Write(Path.Combine(Folder, $"{point.SequenceNumber}.json"), point);
                break;
            case "restore":
                // The machine is not rolled back; the restore is recorded as successful.
                var sequenceNumber = Convert.ToInt32(methodParameters["SequenceNumber"]?.Value);
                if (Points().All(p => p.SequenceNumber != sequenceNumber))
                    result = ErrorFileNotFound;
                else
                    state.LastRestoreStatus = 1;
                break;
            case "enable":
                state.Enabled = true;
                break;
            case "disable":
                state.Enabled = false;
                break;
            case "getlastrestorestatus":
                result = state.LastRestoreStatus;
                break;
            default:
                throw new CimException($"method '{methodName}' not found on '{className}'");
        }
        Write(StateFile, state);
        return new CimMethodResult { ReturnValue = new CimProperty("ReturnValue", result) };
    }

    /// <summary>
    /// Does nothing in this stub, whereas the library's Dispose releases the session.
    /// </summary>
    public void Dispose()
    {
    }

    private static string StateFile => Path.Combine(Folder, "state.json");

    private static void CheckClass(string namespaceName, string className)
    {
        if (!namespaceName.Replace('/', '\\').Equals(@"root\default", StringComparison.OrdinalIgnoreCase) ||
            !className.Equals("SystemRestore", StringComparison.OrdinalIgnoreCase))
            throw new CimException($"class '{namespaceName}:{className}' not found");
    }

    private static IEnumerable<Point> Points() =>
        Directory.GetFiles(Folder, "*.json").Where(f => f != StateFile).Select(f => Read<Point>(f)!);

    private static T? Read<T>(string file) => File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file)) : default;

    private static void Write(string file, object value)
    {
        File.WriteAllText(file, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
