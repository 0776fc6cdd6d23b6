// Replacement of the maker's lw.system.service_process, acting on the service-control stand-in: one JSON
// record a service under $HOST_STANDIN/services, starting with the Windows services this code touches.
#nullable enable

using lw.log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lw.system.service_process
{
    /// <summary>
    /// As System.ServiceProcess.ServiceStartMode.
    /// </summary>
    public enum ServiceStartMode
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled
    }

    public static class Service
    {
        /// <summary>
        /// The Windows services a new host has, by name, with their start modes.
        /// </summary>
        private static readonly Dictionary<string, ServiceStartMode> WindowsServices = new(StringComparer.OrdinalIgnoreCase)
        {
            ["swprv"] = ServiceStartMode.Manual,
            ["VSS"] = ServiceStartMode.Manual
        };

        public static ServiceStartMode GetStartMode(string serviceName)
        {
            Log.MethodParams(serviceName);
            return Load(serviceName).StartMode;
        }

        public static void SetStartMode(string serviceName, ServiceStartMode startMode)
        {
            Log.MethodParams(serviceName, startMode);
            var record = Load(serviceName);
            record.StartMode = startMode;
            Save(record);
        }

        private sealed class ServiceRecord
        {
            public string Name { get; set; } = "";
            [JsonConverter(typeof(JsonStringEnumConverter))]
            public ServiceStartMode StartMode { get; set; }
        }

        private static string FileOf(string serviceName) => Path.Combine(HostStandIn.Folder("services"), $"{serviceName.ToLowerInvariant()}.json");

        private static ServiceRecord Load(string serviceName)
        {
            var file = FileOf(serviceName);
            if (File.Exists(file))
                return JsonSerializer.Deserialize<ServiceRecord>(File.ReadAllText(file))!;
            if (WindowsServices.TryGetValue(serviceName, out var startMode))
                return new ServiceRecord { Name = serviceName, StartMode = startMode };
            throw new InvalidOperationException($"service '{serviceName}' was not found");
        }

        private static void Save(ServiceRecord record)
        {
            File.WriteAllText(FileOf(record.Name), JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
