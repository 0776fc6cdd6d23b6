/*
 * Installs, removes, starts, stops and reconfigures the primary service as a Windows service.
 * Install checks the credentials and writes the settings through Update. It then opens a firewall
 * port, sets up an optional service account, registers the executable and prepares the agent
 * database folder; if any step fails, it rolls back through Uninstall. Both Update overloads and
 * Reset load the raw app settings, change fields in memory and save them back. They write nothing
 * when the load yields null.
 */
using System;
using System.IO;
using lw.log;
using lw.system.directory_services;
using lw.system.installer;
using lw.system.io;
using lw.system.security.principal;
using lw.system.service_process;
using primary_service.Configuration;

namespace primary_service;

internal static class PrimaryService
{
    internal const string ServiceName = "lw-primary-service";
    private const string DisplayName = "Renvetor Labs FlexApp Packaging Automation Primary";
    private const string Description = "Master controller, allows remote execution of FlexApp Packager functionality.";
    private const string UserDescription = "Service account for primary-service";
    private const ServiceBootFlag BootFlag = ServiceBootFlag.AutoStart;

    private static readonly string FirewallRuleName = "Renvetor Labs FlexApp Packaging Automation Primary Firewall Rule";

    /// <summary>
    /// Used only for logging parameters: a supplied secret shows as three asterisks and a missing
    /// one as null, so logs reveal whether a password was given but never its value.
    /// </summary>
    private static string? Mask(string? secret) => secret == null ? null : "***";

    public static void Install(
        string? serviceUsername,
        string? servicePassword,
        LogLevel? serviceLogLevel,
        string? serviceLogPath,
        int? port,
        string? authUsername,
        string? authPassword,
        bool? noAuth,
        int? releaseResourceDelayMs,
        string? certificateFile,
        string? certificatePassword)
    {
        Log.MethodParams(serviceUsername, Mask(servicePassword), serviceLogLevel, serviceLogPath, port, authUsername, Mask(authPassword), noAuth, releaseResourceDelayMs, certificateFile, Mask(certificatePassword));

        // Credentials are required unless noAuth is exactly true; a null noAuth counts as auth
        // enabled, and an empty string fails the check just like null.
        if (noAuth != true)
        {
            if (string.IsNullOrEmpty(authUsername) || string.IsNullOrEmpty(authPassword))
            {
                throw new Exception("authUsername and authPassword are required");
            }
        }

        try
        {
            // Settings are written first, with EnableSwagger set to false and every other null
            // argument keeping its stored value.
            Update(port, false, serviceLogLevel, serviceLogPath, authUsername, authPassword, releaseResourceDelayMs, certificateFile, certificatePassword);

            // The rollback below passes this same port to Uninstall, so it closes the rule opened
            // here.
            Firewall.OpenPort(FirewallRuleName, port ?? Program.DefaultPort);

            if (!string.IsNullOrEmpty(serviceUsername))
            {
                DirectoryServices.ConfigureServiceUser(serviceUsername, servicePassword, UserDescription);
            }

            var path = typeof(PrimaryService).Assembly.Location;
            // Swaps the last three characters of the assembly path for exe, so
            // ...\primary-service.dll becomes ...\primary-service.exe, the file registered with
            // the service controller.
            path = path[..^3] + "exe";

            lw.system.service_process.Service.Install(
                ServiceName,
                path,
                DisplayName,
                Description,
                BootFlag,
                serviceUsername,
                servicePassword);

            var dir = Path.GetDirectoryName(Internal.AgentDb.DbFile);
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The service account, looked up by SID, gets full control of the database folder;
            // with no service user the folder permissions are left alone.
            if (!string.IsNullOrEmpty(serviceUsername) && !string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                var serviceUsernameSid = Identity.GetSid(serviceUsername);
                DirectoryUtil.GiveUserFullControl(dir, serviceUsernameSid);
            }
        }
        catch (Exception e)
        {
            // Any failure undoes the partial install with a 250 ms sleep and one-minute timeout; a
            // failing rollback is only logged, and throw then rethrows the original exception with
            // its stack trace.
            Log.Error($"'{e.GetType().Name}' '{e.Message}' an error occurred during install, attempting uninstall");
            try
            {
                Uninstall(250, 60 * 1000, port);
            }
            catch (Exception e2)
            {
                Log.Error($"'{e2.GetType().Name}' '{e2.Message}' an error occurred during install, attempted uninstall, it failed too");
            }

            throw;
        }
    }

    /// <summary>
    /// Removes the service before closing the firewall rule on port, or Program.DefaultPort when
    /// port is null.
    /// </summary>
    public static void Uninstall(int sleepTimeInMs, int timeoutInMs, int? port)
    {
        Log.MethodParams(sleepTimeInMs, timeoutInMs, port);

        //
        // service
        //
        lw.system.service_process.Service.Uninstall(ServiceName, sleepTimeInMs, timeoutInMs);

        //
        // firewall    
        //
        Firewall.ClosePort(FirewallRuleName, port ?? Program.DefaultPort);
    }

    /// <summary>
    /// Merges each non-null argument into the stored settings; a null argument keeps the stored
    /// value, so callers change only what they pass. When the log level translates to null, the
    /// stored default level stays. The Logging section and its LogLevel must exist in the file, or
    /// the null-forgiving accesses throw.
    /// </summary>
    public static void Update(
        int? port,
        bool? enableSwagger,
        LogLevel? serviceLogLevel,
        string? serviceLogPath,
        string? authUsername,
        string? authPassword,
        int? releaseResourceDelayMs,
        string? certificateFile,
        string? certificatePassword)
    {
        Log.MethodParams(port, serviceLogLevel, serviceLogPath, authUsername, Mask(authPassword), releaseResourceDelayMs, certificateFile, Mask(certificatePassword));

        var result = RawAppSettingsSerializer.Load();
        if (result == null)
        {
            return;
        }

        result.Port = port ?? result.Port;
        result.EnableSwagger = enableSwagger ?? result.EnableSwagger;

        result.Logging!.LogLevel!.Default = LogLevelTranslator.TranslateToMs(serviceLogLevel)?.ToString() ?? result.Logging.LogLevel!.Default ?? null;
        result.Logging.LogPath = serviceLogPath ?? result.Logging.LogPath;

        result.AuthUsername = authUsername ?? result.AuthUsername;
        result.AuthPassword = authPassword ?? result.AuthPassword;

        result.ReleaseResourceDelayMs = releaseResourceDelayMs ?? result.ReleaseResourceDelayMs;

        result.CertificateFile = certificateFile ?? result.CertificateFile;
        result.CertificatePassword = certificatePassword ?? result.CertificatePassword;

        RawAppSettingsSerializer.Save(result);
    }

    /// <summary>
    /// Persists only a certificate path and password, leaving all other settings as stored; null
    /// arguments keep the stored values.
    /// </summary>
    public static void Update(
        string? certificateFile,
        string? certificatePassword)
    {
        Log.MethodParams(certificateFile, Mask(certificatePassword));

        var result = RawAppSettingsSerializer.Load();
        if (result == null)
        {
            return;
        }

        result.CertificateFile = certificateFile ?? result.CertificateFile;
        result.CertificatePassword = certificatePassword ?? result.CertificatePassword;

        RawAppSettingsSerializer.Save(result);
    }

    /// <summary>
    /// Overwrites each field with the given defaults instead of merging. It clears the auth
    /// credentials and certificate to null, so the next Run creates a self-signed certificate.
    /// </summary>
    public static void Reset(
        int defaultPort,
        bool defaultEnableSwagger,
        LogLevel defaultServiceLogLevel,
        string defaultServiceLogPath,
        int defaultReleaseResourceDelayMs,
        int defaultCreatePackagesPollResourceIntervalMs,
        int defaultCreatePackagesPollActionStatusIntervalMs,
        int defaultCreatePackagesMaxIdleTimeMs,
        int defaultCreatePackagesMaxJobTimeMs)
    {
        Log.MethodParams();

        var result = RawAppSettingsSerializer.Load();
        if (result == null)
        {
            return;
        }



        result.Port = defaultPort;
        result.EnableSwagger = defaultEnableSwagger;

        result.Logging!.LogLevel!.Default = LogLevelTranslator.TranslateToMs(defaultServiceLogLevel)?.ToString() ?? null;
        result.Logging.LogPath = defaultServiceLogPath;

        result.AuthUsername = null;
        result.AuthPassword = null;

        result.ReleaseResourceDelayMs = defaultReleaseResourceDelayMs;
        result.CreatePackagesPollResourceIntervalMs = defaultCreatePackagesPollResourceIntervalMs;
        result.CreatePackagesPollActionStatusIntervalMs = defaultCreatePackagesPollActionStatusIntervalMs;
        result.CreatePackagesMaxIdleTimeMs = defaultCreatePackagesMaxIdleTimeMs;
        result.CreatePackagesMaxJobTimeMs = defaultCreatePackagesMaxJobTimeMs;

        result.CertificateFile = null;
        result.CertificatePassword = null;

        RawAppSettingsSerializer.Save(result);
    }

    public static void Start()
    {
        Log.MethodParams();

        lw.system.service_process.Service.Start(ServiceName);
    }

    public static void Stop()
    {
        Log.MethodParams();

        lw.system.service_process.Service.Stop(ServiceName);
    }
}
