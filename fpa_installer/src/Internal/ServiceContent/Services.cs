/*
 * Installs, starts and removes the Windows services of the install folder. The capture service is
 * registered directly through Service. primary-service and agent-service instead install and
 * uninstall themselves: InstalledProgram.Run runs their own dll under dotnet with a command and
 * /Name value arguments. Start finds the install folder through the registry, so it only works
 * once an install has recorded that folder; Install and Uninstall take the folder from the caller.
 * Each uninstall checks that its service exists first, so removing an absent service does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using lw.log;
using lw.system.service_process;

namespace fpa_installer.Internal.ServiceContent {
    /// <summary>
    /// The capture service of the install folder.
    /// </summary>
    internal static class ContainerService {
        private const string ServiceName = "fpa-container-service";

        public static void Install(string installPath) {
            Log.MethodParams(installPath);
            Service.Install(ServiceName, Path.Combine(installPath, "ContainerService.exe"), "FlexApp Packaging Automation Capture",
                "Captures what installers change, for packaging.", ServiceBootFlag.AutoStart, null, null);
            // Started right after it is registered, so capture is available without a reboot.
            Service.Start(ServiceName);
        }

        public static void Uninstall() {
            Log.MethodParams();
            // Checked first, so uninstalling a service that was never installed is not an error.
            if (Service.Exists(ServiceName)) Service.Uninstall(ServiceName, 250, 60_000);
        }
    }

    /// <summary>
    /// A service of earlier versions, removed where it exists.
    /// </summary>
    internal static class BrisatecProcInfoService {
        private const string ServiceName = "BrisatecProcInfo";

        public static void Uninstall() {
            Log.MethodParams();
            if (Service.Exists(ServiceName)) Service.Uninstall(ServiceName, 250, 60_000);
        }
    }

    /// <summary>
    /// primary-service, run from the install folder.
    /// </summary>
    internal static class Primary {
        private const string ServiceName = "lw-primary-service";

        public static void Install(string installPath, string temp, string? port,
            string? serviceUsername, string? servicePassword, LogLevel? serviceLogLevel, string? serviceLogPath,
            string? primaryUsername, string? primaryPassword,
            bool? noAuth, string? certificateFile, string? certificatePassword,
            LogLevel? logLevel, string? logPath) {
            // Passwords are left out of the log; every other setting is logged.
            Log.MethodParams(installPath, temp, port, serviceUsername, serviceLogLevel, serviceLogPath, primaryUsername, noAuth, certificateFile, logLevel, logPath);
            // Each setting becomes a /Name value pair, and Run drops the ones left null. Nullable
            // bools and log levels are turned to text, so noAuth true becomes "/NoAuth True".
            InstalledProgram.Run(installPath, "primary-service", "Install", logLevel, logPath,
                ("Port", port), ("ServiceUsername", serviceUsername), ("ServicePassword", servicePassword), ("ServiceLogLevel", serviceLogLevel?.ToString()),
                ("ServiceLogPath", serviceLogPath), ("PrimaryUsername", primaryUsername), ("PrimaryPassword", primaryPassword), ("NoAuth", noAuth?.ToString()),
                ("CertificateFile", certificateFile), ("CertificatePassword", certificatePassword));
        }

        public static void Start() {
            Log.MethodParams();
            // The folder comes from the registry rather than a parameter, and no log settings are
            // passed.
            InstalledProgram.Run(InstalledPath(), "primary-service", "Start", null, null);
        }

        /// <summary>
        /// Nothing when primary-service is not installed.
        /// </summary>
        public static void Uninstall(string uninstallPath, LogLevel? logLevel, string? logPath) {
            Log.MethodParams(uninstallPath, logLevel, logPath);
            // The check is by service name, while the program is run from uninstallPath as given.
            if (Service.Exists(ServiceName)) InstalledProgram.Run(uninstallPath, "primary-service", "Uninstall", logLevel, logPath);
        }

        /// <summary>
        /// Throws when the registry holds no path for Installer.AppName, so Start fails before any
        /// process runs when nothing is installed.
        /// </summary>
        internal static string InstalledPath() => RegistryContent.GetPath(Installer.AppName) ?? throw new InvalidOperationException($"{Installer.AppName} is not installed");
    }

    /// <summary>
    /// agent-service, run from the install folder.
    /// </summary>
    internal static class Agent {
        private const string ServiceName = "lw-agent-service";

        public static void Install(string installPath, string temp, string? port,
            string? serviceUsername, string? servicePassword, LogLevel? serviceLogLevel, string? serviceLogPath,
            string? agentUsername, string? agentPassword,
            bool? noAuth, string? certificateFile, string? certificatePassword,
            string? primaryAddress, string? primaryUsername, string? primaryPassword,
            bool? skipOptimizations, bool? skipRuntimes, string? fa1LicenseFile,
            LogLevel? logLevel, string? logPath) {
            Log.MethodParams(installPath, temp, port, serviceUsername, serviceLogLevel, serviceLogPath, agentUsername, noAuth, certificateFile, primaryAddress, primaryUsername, skipOptimizations, skipRuntimes, fa1LicenseFile, logLevel, logPath);
            // Same pattern as Primary.Install, with the primary's address and credentials added so
            // agent-service can reach primary-service.
            InstalledProgram.Run(installPath, "agent-service", "Install", logLevel, logPath,
                ("Port", port), ("ServiceUsername", serviceUsername), ("ServicePassword", servicePassword), ("ServiceLogLevel", serviceLogLevel?.ToString()),
                ("ServiceLogPath", serviceLogPath), ("AgentUsername", agentUsername), ("AgentPassword", agentPassword), ("NoAuth", noAuth?.ToString()),
                ("CertificateFile", certificateFile), ("CertificatePassword", certificatePassword), ("PrimaryAddress", primaryAddress),
                ("PrimaryUsername", primaryUsername), ("PrimaryPassword", primaryPassword), ("SkipOptimizations", skipOptimizations?.ToString()),
                ("SkipRuntimes", skipRuntimes?.ToString()), ("Fa1LicenseFile", fa1LicenseFile));
        }

        public static void Start() {
            Log.MethodParams();
            // Uses the same registered folder as primary-service, since both services are run from
            // the one install folder.
            InstalledProgram.Run(Primary.InstalledPath(), "agent-service", "Start", null, null);
        }

        /// <summary>
        /// Nothing when agent-service is not installed.
        /// </summary>
        public static void Uninstall(string uninstallPath, LogLevel? logLevel, string? logPath, string? primaryAddress, string? primaryUsername, string? primaryPassword) {
            Log.MethodParams(uninstallPath, logLevel, logPath, primaryAddress, primaryUsername);
            // The primary's address and credentials are passed to agent-service's Uninstall
            // command as well.
            if (Service.Exists(ServiceName)) InstalledProgram.Run(uninstallPath, "agent-service", "Uninstall", logLevel, logPath,
                ("PrimaryAddress", primaryAddress), ("PrimaryUsername", primaryUsername), ("PrimaryPassword", primaryPassword));
        }
    }

    internal static class InstalledProgram {
        /// <summary>
        /// Runs an installed program's command, as dotnet &lt;folder&gt;/&lt;name&gt;.dll, with the
        /// arguments that are given; a non-zero exit code fails.
        /// </summary>
        public static void Run(string folder, string name, string command, LogLevel? logLevel, string? logPath, params (string Name, string? Value)[] arguments) {
            // Only the name dotnet is given, so it is found through the PATH; no shell is used.
            var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            startInfo.ArgumentList.Add(Path.Combine(folder, name + ".dll"));
            startInfo.ArgumentList.Add(command);
            // LogLevel and LogPath are appended after the caller's arguments, so they always come
            // last on the command line.
            var all = new List<(string Name, string? Value)>(arguments) { ("LogLevel", logLevel?.ToString()), ("LogPath", logPath) };
            // For example, folder C:\App, name agent-service, command Start, Port "8080" and
            // LogPath "C:\logs" give: dotnet C:\App\agent-service.dll Start /Port 8080 /LogPath
            // C:\logs.
            foreach (var (argumentName, value) in all) {
                // A null value is skipped together with its name, so a name is never written
                // without a value.
                if (value == null) continue;
                startInfo.ArgumentList.Add("/" + argumentName);
                // Each item is its own ArgumentList entry, so values containing spaces reach the
                // program whole, without manual quoting.
                startInfo.ArgumentList.Add(value);
            }
            Log.Debug($"running {name} {command}");
            using var process = Process.Start(startInfo)!;
            // Waits with no time limit. The program's output is not redirected, so it goes to this
            // process's console.
            process.WaitForExit();
            if (process.ExitCode != 0) {
                throw new Exception($"{name} {command} failed with exit code {process.ExitCode}");
            }
        }
    }
}
