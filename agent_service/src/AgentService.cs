/*
 * Installs, removes, reconfigures, starts and stops the agent as an operating-system service.
 * Install first writes the settings file through Update, then opens the firewall port, prepares
 * the service account and registers the service. After that it runs the optional registration with
 * a primary, the optimization and runtime tools and the license copy. Any failure in that sequence
 * triggers Uninstall and is rethrown. Update, the certificate-only Update and Reset each load the
 * settings file, change fields and save it back, and do nothing when loading yields null.
 * DeleteUserAndProfile is shared by Install and Uninstall and runs only for the default account
 * name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using agent_service.Configuration;
using agent_service.Internal;
using lw.system.installer;
using LogLevel = lw.log.LogLevel;
using LogLevelTranslator = agent_service.Configuration.LogLevelTranslator;
using primary_client;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;
using Microsoft.AspNetCore;
using lw.arg_parser;
using lw.log;
using Microsoft.OpenApi.Models;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using lw.log.microsoft;
using lw.system.reflection;
using lw.system.service_process;
using lw.system.text.json;
using lw.system.directory_services;
using fpa_model;

namespace agent_service {
    internal static class AgentService {

        /// <summary>
        /// Used to register, start, stop, query and uninstall the service, so each of those calls
        /// must use this same name.
        /// </summary>
        internal const string ServiceName = "lw-agent-service";
        private const string DisplayName = "Renvetor Labs FlexApp Packaging Automation Agent";
        private const string Description = "Allows remote execution of FlexApp Packager functionality.";
        private const string UserDescription = "Service account for lw-agent-service";

        private const ServiceBootFlag BootFlag = ServiceBootFlag.AutoStart;
        private static readonly string FirewallRuleName = $"{DisplayName} Firewall Rule";

        /// <summary>
        /// Used when no service username is given; Uninstall deletes an account only when the
        /// service ran under this name, so accounts named by the caller are not removed here.
        /// </summary>
        private const string DefaultServiceUsername = "fpa_services";

        public static void Install(
            string serviceUsername,
            string servicePassword,
            LogLevel? serviceLogLevel,
            string serviceLogPath,
            int? port,
            string authUsername,
            string authPassword,
            bool? noAuth,
            int? releaseResourceDelayMs,
            string certificateFile,
            string certificatePassword,
            string primaryAddress,
            string primaryUsername,
            string primaryPassword,
            bool? skipOptimizations,
            bool? skipRuntimes,
            string fa1LicenseFile) {
            // Every password goes through MaskSecret before logging, so a set password shows as
            // xxx and an absent one as null or empty.
            Log.MethodParams(serviceUsername, MaskSecret(servicePassword), serviceLogLevel, serviceLogPath, port, authUsername, MaskSecret(authPassword), noAuth, releaseResourceDelayMs, certificateFile, MaskSecret(certificatePassword), primaryAddress, primaryUsername, MaskSecret(primaryPassword), skipOptimizations, skipRuntimes);

            // Credentials are required unless noAuth is exactly true; null counts as false, so
            // omitting the flag demands both values. The check sits before the try block, so a
            // missing credential throws without any rollback.
            if (noAuth is not true) {
                if (string.IsNullOrEmpty(authUsername) || string.IsNullOrEmpty(authPassword)) {
                    throw new Exception("authUsername and authPassword are required");
                }
            }

            try {
                // Settings are written first, with Swagger always turned off on install; null
                // arguments keep the values already in the file.
                Update(port, enableSwagger: false, serviceLogLevel, serviceLogPath, authUsername, authPassword, releaseResourceDelayMs, certificateFile, certificatePassword);

                // Program.DefaultPort is the fallback port here, in Uninstall and in the agent URL,
                // so the firewall rule and the registered URL agree.
                Firewall.OpenPort(FirewallRuleName, port ?? Program.DefaultPort, true);

                // Only when the default name is used is an existing account of that name deleted,
                // with its profile, before ConfigureServiceUser runs below; accounts named by the
                // caller are left in place.
                if (string.IsNullOrEmpty(serviceUsername)) {
                    serviceUsername = DefaultServiceUsername;
                    Log.Debug($"{nameof(serviceUsername)} was null or empty, will install with {nameof(serviceUsername)}:'{serviceUsername}'");

                    if (string.IsNullOrEmpty(servicePassword)) {
                        // A Guid's text holds only lowercase hex digits and hyphens, so a fixed
                        // upper-case letter, lower-case letter, digit and symbol are appended:
                        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives 3f2504e0-4f89-11 plus aA1$, a
                        // 20-character password.
                        servicePassword = Guid.NewGuid().ToString().Substring(0, 16) + "aA1$";
                    }

                    DeleteUserAndProfile(serviceUsername);
                }

                // Checked after the default is filled in, so it only matches a caller-supplied
                // name; null credentials are then passed to Service.Install and no account is
                // configured.
                if (serviceUsername.Equals("local system", StringComparison.InvariantCultureIgnoreCase)) {
                    serviceUsername = null;
                    servicePassword = null;
                }

                if (!string.IsNullOrEmpty(serviceUsername)) {
                    DirectoryServices.ConfigureServiceUser(
                        serviceUsername,
                        servicePassword,
                        UserDescription);
                }

                var executablePath = typeof(AgentService).Assembly.Location;  // .../agent-service.dll
                // Assumes a four-character extension: exactly the last four characters are cut
                // before .exe is appended.
                executablePath = executablePath.Substring(0, executablePath.Length - 4) + ".exe"; // .../agent-service.exe

                Service.Install(
                    ServiceName,
                    executablePath,
                    DisplayName,
                    Description,
                    BootFlag,
                    serviceUsername,
                    servicePassword);

                // Registration with the primary is best effort: its own catch turns any failure
                // into a warning, so it never triggers the outer rollback.
                if (primaryAddress != null) {
                    try {
                        // Takes the first IPv4 address the local host name resolves to; the URL
                        // uses https and the same port as the firewall rule.
                        var agentAddress = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
                            ?.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            ?.ToString();

                        if (agentAddress == null) {
                            throw new Exception($"cannot add agent to primary, unable to determine agentAddress");
                        }

                        var agentUrl = $"https://{agentAddress}:{port ?? Program.DefaultPort}";

                        PrimaryClient.AddAgent(
                            primaryAddress,
                            primaryUsername,
                            primaryPassword,
                            agentUrl,
                            authUsername,
                            authPassword);
                    }
                    catch (Exception ex) {
                        Log.Warn($"install was succussful, but a problem occured trying to add this agent to the primary: '{ex.GetType().Name}' '{ex.Message}'{(ex.InnerException != null ? $" '{ex.InnerException.GetType().Name}' '{ex.InnerException.Message}'" : "")}");
                    }
                }

                // Both tools run unless their skip flag is exactly true, so a null flag runs them.
                if (skipOptimizations == true) {
                    Log.Debug("skipOptimizations == true, will not run optimzation tool");
                }
                else {
                    MachineOptimizationToolExe.Run(null, null, null);
                }

                if (skipRuntimes == true) {
                    Log.Debug("skipRuntimes == true, will not run runtime installer tool");
                }
                else {
                    RuntimeInstallerExe.Run();
                }

                var fa1Folder = Environment.ExpandEnvironmentVariables("%programfiles(x86)%\\Renvetor Labs\\FlexApp Packaging Automation\\FlexApp One Bundler");
                var fa1LicenseDestFile = Path.Combine(fa1Folder, "flexapp_one.lic");

                // The license is copied only when both the target folder and the source file
                // exist; otherwise the step is skipped with a debug message, and an existing
                // license in the folder is overwritten.
                if (!Directory.Exists(fa1Folder)) {
                    Log.Debug($"fa1 folder '{fa1Folder}' does not exist, will not copy license");
                }
                else if (fa1LicenseFile == null || !File.Exists(fa1LicenseFile)) {
                    Log.Debug($"fa1 license file '{fa1LicenseFile}' does not exist, will not copy license");
                }
                else {
                    Log.Debug($"copying fa1 license file from '{fa1LicenseFile}' to '{fa1LicenseDestFile}'");
                    File.Copy(fa1LicenseFile, fa1LicenseDestFile, overwrite: true);
                }
            }
            catch (Exception ex) {
                // Any exception from the sequence above, including one from Update or the service
                // registration, leads to a full Uninstall with sleepTimeInMs 250 and timeoutInMs
                // 60000.
                Log.Error($"'{ex.GetType().Name}' '{ex.Message}' an error occurred during install, attempting uninstall");

                try {
                    Uninstall(
                        sleepTimeInMs: 250,
                        timeoutInMs: 60_000,
                        port: port,
                        primaryAddress: primaryAddress,
                        primaryUsername: primaryUsername,
                        primaryPassword: primaryPassword);
                } catch (Exception xex) {
                    Log.Error($"'{xex.GetType().Name}' '{xex.Message}' an error occurred during install, attempted uninstall, it failed too");
                }

                // A bare throw rethrows the original install exception with its stack trace; the
                // uninstall exception, if any, is only logged.
                throw;
            }
        }

        public static void Uninstall(
            int sleepTimeInMs,
            int timeoutInMs,
            int? port,
            string primaryAddress,
            string primaryUsername,
            string primaryPassword) {
            Log.MethodParams(sleepTimeInMs, timeoutInMs);

            // The account is read before the service is removed, while the service can still be
            // queried; its name decides whether the default account is deleted afterwards.
            var serviceUsername = Service.RunningAs(ServiceName);

            Service.Uninstall(
                ServiceName,
                sleepTimeInMs,
                timeoutInMs);

            if (serviceUsername == DefaultServiceUsername) {
                DeleteUserAndProfile(serviceUsername);
            }

            Firewall.ClosePort(FirewallRuleName, port ?? Program.DefaultPort);

            // Mirrors Install: the URL is rebuilt from the first IPv4 address and the port, so it
            // equals the registered URL only when the same port is given here as at install.
            if (primaryAddress != null) {
                try {
                    var agentAddress = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
                        ?.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        ?.ToString();

                    if (agentAddress == null) {
                        throw new Exception($"cannot remove agent from primary, unable to determine agentAddress");
                    }

                    var agentUrl = $"https://{agentAddress}:{port ?? Program.DefaultPort}";

                    PrimaryClient.DeleteAgent(
                        primaryAddress,
                        primaryUsername,
                        primaryPassword,
                        agentUrl);
                }
                catch (Exception ex) {
                    Log.Warn($"uninstall was succussful, but a problem occured trying to remove this agent from the primary: '{ex.GetType().Name}' '{ex.Message}'{(ex.InnerException != null ? $" '{ex.InnerException.GetType().Name}' '{ex.InnerException.Message}'" : "")}");
                }
            }
        }

        public static void Update(int? port,
            bool? enableSwagger,
            LogLevel? serviceLogLevel,
            string serviceLogPath,
            string authUsername,
            string authPassword,
            int? releaseResourceDelayMs,
            string certificateFile,
            string certificatePassword) {
            Log.MethodParams(port, enableSwagger, serviceLogLevel, serviceLogPath, authUsername, MaskSecret(authPassword), releaseResourceDelayMs, certificateFile, MaskSecret(certificatePassword));

            // A null result ends the call silently, so no file is written.
            var agentSettings = RawAppSettingsSerializer.Load(null, true);
            if (agentSettings == null) {
                return;
            }

            // Each field follows the same merge rule: a null argument keeps the stored value,
            // anything else replaces it. For example port null with a stored 8443 keeps 8443,
            // while port 9000 writes 9000.
            agentSettings.Port = port ?? agentSettings.Port;
            agentSettings.EnableSwagger = enableSwagger ?? agentSettings.EnableSwagger;
            // The level is translated by LogLevelTranslator and stored as text; a null argument or
            // a null translation keeps the stored default level.
            var level = LogLevelTranslator.TranslateToMs(serviceLogLevel)?.ToString();
            agentSettings.Logging.LogLevel.Default = level ?? agentSettings.Logging.LogLevel.Default;
            agentSettings.Logging.LogPath = serviceLogPath ?? agentSettings.Logging.LogPath;
            agentSettings.AuthUsername = authUsername ?? agentSettings.AuthUsername;
            agentSettings.AuthPassword = authPassword ?? agentSettings.AuthPassword;
            agentSettings.ReleaseResourceDelayMs = releaseResourceDelayMs ?? agentSettings.ReleaseResourceDelayMs;
            agentSettings.CertificateFile = certificateFile ?? agentSettings.CertificateFile;
            agentSettings.CertificatePassword = certificatePassword ?? agentSettings.CertificatePassword;

            RawAppSettingsSerializer.Save(agentSettings, null, true);
        }

        public static void Reset(
            int defaultPort,
            bool defaultEnableSwagger,
            LogLevel defaultServiceLogLevel,
            string defaultServiceLogPath,
            int defaultReleaseResourceDelayMs) {
            Log.MethodParams();

            var agentSettings = RawAppSettingsSerializer.Load(null, true);
            if (agentSettings == null) {
                return;
            }

            // Unlike Update, every field is overwritten: port, Swagger, level, log path and delay
            // come from the arguments, and credentials and certificate settings are cleared to
            // null.
            agentSettings.Port = defaultPort;
            agentSettings.EnableSwagger = defaultEnableSwagger;
            agentSettings.Logging.LogLevel.Default = LogLevelTranslator.TranslateToMs(defaultServiceLogLevel)?.ToString();
            agentSettings.Logging.LogPath = defaultServiceLogPath;
            agentSettings.AuthUsername = null;
            agentSettings.AuthPassword = null;
            agentSettings.ReleaseResourceDelayMs = defaultReleaseResourceDelayMs;
            agentSettings.CertificateFile = null;
            agentSettings.CertificatePassword = null;

            RawAppSettingsSerializer.Save(agentSettings, null, true);
        }

        /// <summary>
        /// Touches only the certificate fields, with the same null-keeps-stored rule as the full
        /// Update.
        /// </summary>
        public static void Update(
           string certificateFile,
           string certificatePassword) {
            Log.MethodParams(certificateFile, MaskSecret(certificatePassword));

            var agentSettings = RawAppSettingsSerializer.Load(null, true);
            if (agentSettings == null) {
                return;
            }

            agentSettings.CertificateFile = certificateFile ?? agentSettings.CertificateFile;
            agentSettings.CertificatePassword = certificatePassword ?? agentSettings.CertificatePassword;

            RawAppSettingsSerializer.Save(agentSettings, null, true);
        }

        public static void Start() {
            Log.MethodParams();

            Service.Start(ServiceName);
        }

        public static void Stop() {
            Log.MethodParams();

            Service.Stop(ServiceName);
        }

        /// <summary>
        /// Null and empty values are returned unchanged so logs still show whether a secret was
        /// given; any other value becomes xxx.
        /// </summary>
        private static string MaskSecret(string secret) {
            return string.IsNullOrEmpty(secret) ? secret : "xxx";
        }

        private static void DeleteUserAndProfile(string serviceUsername) {
            Log.MethodParams(serviceUsername);

            if (!DirectoryServices.UserExists(serviceUsername)) {
                Log.Debug($"   {nameof(serviceUsername)} does not exist, will not delete");
                return;
            }

            // The SID is read while the account still exists and is handed to the profile removal
            // after the account is deleted.
            var userSid = DirectoryServices.GetSid(serviceUsername);

            // Each removal step only logs a warning on failure, so a failed account deletion does
            // not stop the profile and directory cleanup.
            try {
                Log.Debug($"   deleting user");
                DirectoryServices.DeleteUser(serviceUsername);
            }
            catch (Exception ex) {
                Log.Warn($"   unable to delete user.  {ex.GetType().Name} {ex.Message}");
            }

            try {
                Log.Debug($"   deleting user profile");
                DirectoryServices.DeleteUserProfile(serviceUsername, userSid);
            }
            catch (Exception ex) {
                Log.Warn($"   unable to delete user profile.  {ex.GetType().Name} {ex.Message}");
            }

            // The profile directory is taken as a sibling of the current process's profile: with
            // %userprofile% at C:\Users\admin the target is C:\Users\fpa_services. If there is no
            // parent, the bare username is used as a relative path.
            var userProfilesDir = Directory.GetParent(Environment.ExpandEnvironmentVariables("%userprofile%"))?.FullName;
            var userDir = Path.Combine(userProfilesDir ?? "", serviceUsername);

            Log.Debug($"   {nameof(userDir)} : {userDir}");
            Log.Debug($"   deleting user");

            if (!Directory.Exists(userDir)) {
                Log.Debug($"   userDir does not exist, will not delete");
                return;
            }

            try {
                Log.Warn($"   deleting user profile directory");
                Directory.Delete(userDir, recursive: true);
            }
            catch (Exception ex) {
                Log.Warn($"   unable to delete user profile directory '{userDir}'.  {ex.GetType().Name} {ex.Message}");
            }
        }
    }
}
