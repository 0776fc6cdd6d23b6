using System;
using System.IO;
using lw.log.microsoft;
using lw.system.text.json;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;
using LogLevel = lw.log.LogLevel;

namespace agent_service.Configuration {
    /// <summary>
    /// The settings file, agent-service.appsettings.json beside the program. Its Logging section is
    /// also the host's logging configuration.
    /// </summary>
    public class AppSettings {
        public int? Port { get; set; }
        public bool? EnableSwagger { get; set; }
        public LoggingSettings Logging { get; set; } = new LoggingSettings();
        public string AuthUsername { get; set; }
        public string AuthPassword { get; set; }
        public int? ReleaseResourceDelayMs { get; set; }
        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }
    }

    public class LoggingSettings {
        public LogLevelSettings LogLevel { get; set; } = new LogLevelSettings();
        public string LogPath { get; set; }
    }

    public class LogLevelSettings {
        /// <summary>
        /// A Microsoft.Extensions.Logging level name, e.g. Information.
        /// </summary>
        public string Default { get; set; }
    }

    public static class RawAppSettingsSerializer {
        public static string DefaultFile => Path.Combine(AppContext.BaseDirectory, $"{typeof(Program).Assembly.GetName().Name}.appsettings.json");

        /// <summary>
        /// The settings in file (null: the default file); a missing file gives null when optional,
        /// else throws.
        /// </summary>
        public static AppSettings Load(string file, bool optional) {
            file ??= DefaultFile;
            if (!File.Exists(file)) {
                return optional ? null : throw new FileNotFoundException($"settings file '{file}' does not exist");
            }
            var settings = JsonSerializerUtil.DeserializeString<AppSettings>(File.ReadAllText(file));
            settings.Logging ??= new LoggingSettings();
            settings.Logging.LogLevel ??= new LogLevelSettings();
            return settings;
        }

        /// <summary>
        /// Writes the settings to file (null: the default file); when not createIfMissing, the file
        /// must exist.
        /// </summary>
        public static void Save(AppSettings settings, string file, bool createIfMissing) {
            file ??= DefaultFile;
            if (!createIfMissing && !File.Exists(file)) {
                throw new FileNotFoundException($"settings file '{file}' does not exist");
            }
            File.WriteAllText(file, JsonSerializerUtil.SerializeToString(settings));
        }
    }

    public static class LogLevelTranslator {
        public static MsLogLevel? TranslateToMs(LogLevel? level) => LogLevels.ToMs(level);
    }
}
