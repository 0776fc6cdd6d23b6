// Replacement of the maker's lw.system.console_app: the console host every program's Main runs through.
#nullable enable

using lw.log;
using lw.system.reflection;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace lw.system.console_app
{
    /// <summary>
    /// Parses args into the first-pass arguments, the arguments of the chosen command and the
    /// function that runs it.
    /// </summary>
    public delegate void ParseCallback<TArgs>(string[] args, out TArgs commandArgs, out object functionArgs, out Func<int> function);

    public static class Program
    {
        /// <summary>
        /// Parses, sets up logging, then prints help or runs the command; returns its exit code,
        /// or -1 when anything throws.
        /// </summary>
        public static int Main<TArgs, TProgram>(string[] args,
            Func<TArgs, bool> isHelp,
            Func<TArgs, LogLevel?> getLogLevel,
            Func<TArgs, string?> getLogPath,
            Func<TArgs, string?> getCommandName,
            Action<TextWriter> printHelp,
            Func<TArgs, int> runCommand,
            Func<string[], TArgs> parse)
        {
            return Run(() =>
            {
                var arguments = parse(args);
                Start<TProgram>(getLogLevel(arguments), getLogPath(arguments), getCommandName(arguments), arguments);
                if (isHelp(arguments))
                {
                    printHelp(Log.ConsoleWriter);
                    return 0;
                }
                return runCommand(arguments);
            });
        }

        /// <summary>
        /// As above, with help printed by TProgram's own static PrintHelp(TextWriter).
        /// </summary>
        public static int Main<TArgs, TProgram>(string[] args,
            Func<TArgs, bool> isHelp,
            Func<TArgs, LogLevel?> getLogLevel,
            Func<TArgs, string?> getLogPath,
            ParseCallback<TArgs> parse)
        {
            return Run(() =>
            {
                parse(args, out var commandArgs, out var functionArgs, out var function);
                Start<TProgram>(getLogLevel(commandArgs), getLogPath(commandArgs), string.Join(" ", args.TakeWhile(a => !a.StartsWith("/"))), functionArgs);
                var printHelp = typeof(TProgram).GetMethod("PrintHelp", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(TextWriter) });
                if (isHelp(commandArgs) && printHelp != null)
                {
                    printHelp.Invoke(null, new object[] { Log.ConsoleWriter });
                    return 0;
                }
                return function();
            });
        }

        private static void Start<TProgram>(LogLevel? logLevel, string? logPath, string? commandName, object? arguments)
        {
            Log.LogLevel = logLevel;
            Log.LogPath = string.IsNullOrEmpty(logPath) ? null : logPath;
            Log.SwitchToNewLogFile();
            Log.Debug($"{typeof(TProgram).Assembly.GetName().Name} v{typeof(TProgram).Assembly.GetName().Version} {commandName}");
            Printer.Print(arguments, Log.DebugWriter, arguments?.GetType().Name);
        }

        private static int Run(Func<int> body)
        {
            try
            {
                var result = body();
                Log.Debug($"exit code {result}");
                return result;
            }
            catch (Exception exception)
            {
                var inner = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                Log.Error($"error, '{inner.GetType().Name}' '{inner.Message}'");
                Log.Debug(inner.ToString());
                return -1;
            }
        }
    }
}
