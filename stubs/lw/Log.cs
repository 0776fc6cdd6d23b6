// Replacement of the maker's lw.log: logging to the console and to a log file under the log path.
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace lw.log
{
    /// <summary>
    /// Ordered like Microsoft.Extensions.Logging.LogLevel, so the names translate one to one.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Critical,
        None
    }

    public static class Log
    {
        public const string DefaultLogPath = "%temp%\\fpa";
        private static readonly object sync = new object();
        private static string? logFile;
        private static bool noLogFile;

        /// <summary>
        /// The lowest level written; null means Debug.
        /// </summary>
        public static LogLevel? LogLevel { get; set; }
        /// <summary>
        /// The folder of the log file; null means %temp%\fpa.
        /// </summary>
        public static string? LogPath { get; set; }
        /// <summary>
        /// Put before the log file name by the next SwitchToNewLogFile.
        /// </summary>
        public static string? LogPrefix { get; set; }

        public static TextWriter ConsoleWriter => Console.Out;
        public static TextWriter DebugWriter { get; } = new LogWriter();

        public static void Always(string? message) => Write(null, message);
        public static void Debug(string? message) => Write(lw.log.LogLevel.Debug, message);
        public static void Info(string? message) => Write(lw.log.LogLevel.Info, message);
        public static void Warn(string? message) => Write(lw.log.LogLevel.Warn, message);
        public static void Error(string? message) => Write(lw.log.LogLevel.Error, message);

        /// <summary>
        /// Logs the calling method's name with the given argument values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MethodParams(params object?[] args)
        {
            var method = new StackFrame(1).GetMethod();
            Debug($"{method?.DeclaringType?.Name}.{method?.Name}({string.Join(", ", args.Select(x => x ?? "null"))})");
        }

        /// <summary>
        /// Following messages go to a new file named with the current LogPrefix.
        /// </summary>
        public static void SwitchToNewLogFile()
        {
            lock (sync)
            {
                logFile = null;
            }
        }

        public static string GetLogFile()
        {
            lock (sync)
            {
                if (logFile == null)
                {
                    var folder = LocalPath.From(LogPath ?? DefaultLogPath);
                    Directory.CreateDirectory(folder);
                    var appName = Assembly.GetEntryAssembly()?.GetName().Name ?? "lw";
                    logFile = Path.Combine(folder, $"{LogPrefix}{appName}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
                }
                return logFile;
            }
        }

        /// <summary>
        /// A null level is Always: written whatever the log level. The console gets Info and above
        /// on stderr, so stdout stays for the program's own output.
        /// </summary>
        private static void Write(LogLevel? level, string? message)
        {
            if (level != null && level < (LogLevel ?? lw.log.LogLevel.Debug))
                return;
            lock (sync)
            {
                if (level == null || level >= lw.log.LogLevel.Info)
                    Console.Error.WriteLine(message);
                if (noLogFile)
                    return;
                try
                {
                    File.AppendAllText(GetLogFile(), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level?.ToString() ?? "Always",-6} {message}{Environment.NewLine}");
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Logging goes on to the console alone.
                    noLogFile = true;
                    Console.Error.WriteLine($"cannot write the log file under '{LogPath ?? DefaultLogPath}': {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Writes each line it is given as a Debug message.
        /// </summary>
        private sealed class LogWriter : TextWriter
        {
            private readonly StringBuilder line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (value == '\n')
                {
                    Debug(line.ToString().TrimEnd('\r'));
                    line.Clear();
                }
                else
                {
                    line.Append(value);
                }
            }
        }
    }

    /// <summary>
    /// The log path as the code writes it (%temp%\fpa) made usable on this host.
    /// </summary>
    internal static class LocalPath
    {
        public static string From(string path)
        {
            var expanded = Environment.ExpandEnvironmentVariables(path);
            return OperatingSystem.IsWindows() ? expanded : expanded.Replace('\\', '/');
        }
    }
}

namespace lw.log
{
    /// <summary>
    /// The folder, named by HOST_STANDIN, where the stand-ins keep the Windows host's state.
    /// </summary>
    public static class HostStandIn
    {
        public static string Folder(string name)
        {
            var root = Environment.GetEnvironmentVariable("HOST_STANDIN") ??
                       throw new InvalidOperationException("HOST_STANDIN is not set, source stubs/host.env");
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }
    }
}
