using System;
using System.IO;
using lw.log.microsoft;
using lw.system.text.json;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;
using LogLevel = lw.log.LogLevel;

namespace primary_service.Configuration;

/// <summary>
/// The settings as the program uses them.
/// </summary>
public class AppSettings
{
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    /// <summary>
    /// A Microsoft.Extensions.Logging level name, e.g. Information.
    /// </summary>
    public string? LogLevel { get; set; }
    public string? LogPath { get; set; }
    public string? AuthUsername { get; set; }
    public string? AuthPassword { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public string? CertificateFile { get; set; }
    public string? CertificatePassword { get; set; }
}

public static class AppSettingsReader
{
    /// <summary>
    /// The settings file's values; all unset when there is no file.
    /// </summary>
    public static AppSettings Load()
    {
        var raw = RawAppSettingsSerializer.Load();
        return new AppSettings
        {
            Port = raw?.Port,
            EnableSwagger = raw?.EnableSwagger,
            LogLevel = raw?.Logging?.LogLevel?.Default,
            LogPath = raw?.Logging?.LogPath,
            AuthUsername = raw?.AuthUsername,
            AuthPassword = raw?.AuthPassword,
            ReleaseResourceDelayMs = raw?.ReleaseResourceDelayMs,
            CertificateFile = raw?.CertificateFile,
            CertificatePassword = raw?.CertificatePassword
        };
    }
}

/// <summary>
/// The settings file, primary-service.appsettings.json beside the program. Its Logging section is
/// also the host's logging configuration.
/// </summary>
public class RawAppSettings
{
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public RawLogging? Logging { get; set; }
    public string? AuthUsername { get; set; }
    public string? AuthPassword { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public int? CreatePackagesPollResourceIntervalMs { get; set; }
    public int? CreatePackagesPollActionStatusIntervalMs { get; set; }
    public int? CreatePackagesMaxIdleTimeMs { get; set; }
    public int? CreatePackagesMaxJobTimeMs { get; set; }
    public string? CertificateFile { get; set; }
    public string? CertificatePassword { get; set; }
}

public class RawLogging
{
    public RawLogLevel? LogLevel { get; set; } = new();
    public string? LogPath { get; set; }
}

public class RawLogLevel
{
    public string? Default { get; set; }
}

public static class RawAppSettingsSerializer
{
    public static string File => Path.Combine(AppContext.BaseDirectory, $"{typeof(Program).Assembly.GetName().Name}.appsettings.json");

    /// <summary>
    /// Null when there is no settings file.
    /// </summary>
    public static RawAppSettings? Load()
    {
        if (!System.IO.File.Exists(File))
        {
            return null;
        }
        var settings = JsonSerializerUtil.DeserializeString<RawAppSettings>(System.IO.File.ReadAllText(File))!;
        settings.Logging ??= new RawLogging();
        settings.Logging.LogLevel ??= new RawLogLevel();
        return settings;
    }

    public static void Save(RawAppSettings settings)
    {
        System.IO.File.WriteAllText(File, JsonSerializerUtil.SerializeToString(settings));
    }
}

/// <summary>
/// Between lw.log levels and Microsoft.Extensions.Logging levels.
/// </summary>
public static class LogLevelTranslator
{
    public static MsLogLevel? TranslateToMs(LogLevel? level) => LogLevels.ToMs(level);

    /// <summary>
    /// Null for no level or a name that is not a Microsoft.Extensions.Logging level.
    /// </summary>
    public static LogLevel? ConvertToLwl(string? msLogLevel) => LogLevels.FromMs(msLogLevel);
}
