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

    /// <summary>
    /// How a service starts, as Install is given it.
    /// </summary>
    public enum ServiceBootFlag
    {
        AutoStart,
        DemandStart,
        Disabled
    }

    public enum ServiceState
    {
        Stopped,
        Running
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

        public static bool Exists(string serviceName)
        {
            return File.Exists(FileOf(serviceName)) || WindowsServices.ContainsKey(serviceName);
        }

        public static void Install(string serviceName, string executablePath, string displayName, string description, ServiceBootFlag bootFlag,
            string? username, string? password)
        {
            Log.MethodParams(serviceName, executablePath, displayName, description, bootFlag, username);
            if (File.Exists(FileOf(serviceName)))
                throw new InvalidOperationException($"service '{serviceName}' already exists");
            Save(new ServiceRecord
            {
                Name = serviceName,
                Path = executablePath,
                DisplayName = displayName,
                Description = description,
                // No account is the LocalSystem account.
                Account = string.IsNullOrEmpty(username) ? "LocalSystem" : username,
                StartMode = bootFlag switch
                {
                    ServiceBootFlag.AutoStart => ServiceStartMode.Automatic,
                    ServiceBootFlag.Disabled => ServiceStartMode.Disabled,
                    _ => ServiceStartMode.Manual
                }
            });
        }

        /// <summary>
        /// Stops the service, waiting up to timeoutInMs, and removes it.
        /// </summary>
        public static void Uninstall(string serviceName, int sleepTimeInMs, int timeoutInMs)
        {
            Log.MethodParams(serviceName, sleepTimeInMs, timeoutInMs);
            var record = Load(serviceName);
            if (record.State != ServiceState.Stopped)
                Stop(serviceName);
            File.Delete(FileOf(serviceName));
        }

        public static void Start(string serviceName)
        {
            Log.MethodParams(serviceName);
            var record = Load(serviceName);
            if (record.StartMode == ServiceStartMode.Disabled)
                throw new InvalidOperationException($"cannot start service '{serviceName}', the service is disabled");
            record.State = ServiceState.Running;
            Save(record);
        }

        public static void Stop(string serviceName)
        {
            Log.MethodParams(serviceName);
            var record = Load(serviceName);
            record.State = ServiceState.Stopped;
            Save(record);
        }

        /// <summary>
        /// The account the service runs as.
        /// </summary>
        public static string? RunningAs(string serviceName)
        {
            Log.MethodParams(serviceName);
            return Load(serviceName).Account;
        }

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
            public string? Path { get; set; }
            public string? DisplayName { get; set; }
            public string? Description { get; set; }
            public string? Account { get; set; }
            [JsonConverter(typeof(JsonStringEnumConverter))]
            public ServiceStartMode StartMode { get; set; }
            [JsonConverter(typeof(JsonStringEnumConverter))]
            public ServiceState State { get; set; }
        }

        private static string FileOf(string serviceName) => System.IO.Path.Combine(HostStandIn.Folder("services"), $"{serviceName.ToLowerInvariant()}.json");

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
