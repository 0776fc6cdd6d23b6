// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into each project
// that calls it. Keys are kept in $HOST_STANDIN/registry.json, names compared case-insensitively; it starts
// with the keys of a Windows machine that the code reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");

    private static readonly string[] InitialKeys =
    {
        @"HKEY_LOCAL_MACHINE\software\microsoft\windows nt\currentversion\SystemRestore",
        @"HKEY_LOCAL_MACHINE\software\policies\microsoft\windows nt\SystemRestore"
    };

    private static string File => Path.Combine(lw.log.HostStandIn.Folder(""), "registry.json");

    /// <summary>
    /// Every key by its full name, with its values.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, JsonElement>> Load()
    {
        var keys = System.IO.File.Exists(File)
                       ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(System.IO.File.ReadAllText(File))!
                       : InitialKeys.ToDictionary(k => k, _ => new Dictionary<string, JsonElement>());
        return new Dictionary<string, Dictionary<string, JsonElement>>(
            keys.Select(k => KeyValuePair.Create(k.Key, new Dictionary<string, JsonElement>(k.Value, StringComparer.OrdinalIgnoreCase))),
            StringComparer.OrdinalIgnoreCase);
    }

    internal static void Save(Dictionary<string, Dictionary<string, JsonElement>> keys)
    {
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(keys, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}

internal sealed class RegistryKey : IDisposable
{
    internal RegistryKey(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// Null when the key does not exist.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck = RegistryKeyPermissionCheck.Default)
    {
        var fullName = $@"{Name}\{name.Trim('\\')}";
        return Registry.Load().ContainsKey(fullName) ? new RegistryKey(fullName) : null;
    }

    /// <summary>
    /// A DWORD comes back as an int, anything else as a string; null when the value is absent.
    /// </summary>
    public object? GetValue(string name)
    {
        if (!Registry.Load()[Name].TryGetValue(name, out var value))
            return null;
        return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.ToString();
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        var keys = Registry.Load();
        keys[Name][name] = valueKind == RegistryValueKind.DWord
                               ? JsonSerializer.SerializeToElement(Convert.ToInt32(value))
                               : JsonSerializer.SerializeToElement(value.ToString());
        Registry.Save(keys);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var keys = Registry.Load();
        if (!keys[Name].Remove(name) && throwOnMissingValue)
            throw new ArgumentException($"no value '{name}' in '{Name}'");
        Registry.Save(keys);
    }

    /// <summary>
    /// Opens the key, creating it and the keys above it where missing.
    /// </summary>
    public RegistryKey CreateSubKey(string name)
    {
        var keys = Registry.Load();
        var fullName = $@"{Name}\{name.Trim('\\')}";
        for (var key = fullName; key.Contains('\\'); key = key[..key.LastIndexOf('\\')])
            keys.TryAdd(key, new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase));
        Registry.Save(keys);
        return new RegistryKey(fullName);
    }

    /// <summary>
    /// Removes the key and every key below it.
    /// </summary>
    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var keys = Registry.Load();
        var fullName = $@"{Name}\{name.Trim('\\')}";
        var below = keys.Keys.Where(k => k.Equals(fullName, StringComparison.OrdinalIgnoreCase) ||
                                         k.StartsWith(fullName + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
        if (below.Count == 0 && throwOnMissingSubKey)
            throw new ArgumentException($"no key '{fullName}'");
        below.ForEach(k => keys.Remove(k));
        Registry.Save(keys);
    }

    public void Dispose()
    {
    }
}
