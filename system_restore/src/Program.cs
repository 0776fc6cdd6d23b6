/*
 * Command-line front end that turns a command and subcommand into one SystemRestore call. Main
 * hands the args to the shared console Main together with callbacks that say when help is wanted,
 * where the log level and log path come from, and how to parse. Parse reads the args once to
 * choose the command and checks administrator rights unless help is asked for. It then parses the
 * same args again into that command's own class and returns a closure over it. Each handler fills
 * in defaults for missing optional values, calls SystemRestore and returns an exit code; the query
 * commands print JSON or a bare value to stdout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using lw.arg_parser;
using lw.log;
using static lw.system.console_app.Program;

namespace system_restore
{
    /// <summary>
    /// Every handler is public static and returns its exit code. Failures leave a handler only as
    /// exceptions thrown by SystemRestore.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Help runs when the command is Help or the /? or /h flag is set.
        /// </summary>
        public static int Main(string[] args) =>
            Main<CommandArgs, Program>(args, commandArgs => commandArgs.Command == Command.Help ||
                                                            commandArgs.Help == true,
                                       commandArgs => commandArgs.LogLevel, commandArgs => commandArgs.LogPath,
                                       Parse);

        /// <summary>
        /// Parses twice. The first pass into CommandArgs picks the command, and the second parses
        /// the same args into the class that command needs.
        /// </summary>
        private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs,
                                  out Func<int> function)
        {
            // Only Command, SubCommand and Help are read from this result inside Parse. The first
            // parse passes true, while every per-command parse below passes false.
            commandArgs = Args.Parse<CommandArgs>(args, true);

            // Help, by command or by flag, skips the administrator check, so usage can be shown to
            // any user. Every other command writes to the registry, services or restore points.
            if (commandArgs.Command != Command.Help && commandArgs.Help != true && !lw.system.security.principal.Identity.IsAdministrator())
            {
                // Logged as Error before the throw, so the message goes to stderr and to the log
                // file. Parse then sets none of its out values.
                Log.Error("this program must be run with administrator privileges");
                throw new Exception("this program must be run with administrator privileges");
            }

            // Only the Help command is matched here. If /? or /h comes with another command, this
            // chain still picks that command's branch.
            if (commandArgs.Command == Command.Help)
            {
                // Help has no argument class of its own, so the command args themselves stand in
                // as functionArgs.
                functionArgs = commandArgs;
                function = () =>
                {
                    // Log.ConsoleWriter is Console.Out, so the usage text goes to stdout rather
                    // than to the stderr stream that logging uses.
                    PrintHelp(Log.ConsoleWriter);
                    return 0;
                };
            }
            else if (commandArgs.SubCommand == Subcommand.RestorePoint &&
                     commandArgs.Command == Command.Add)
            {
                // Most branches need both the subcommand and the command to match. For example,
                // "Get Frequency" reaches the Frequency/Get branch, while "Set RestorePoint"
                // matches nothing and ends at the ArgumentException.
                var funcArgs = Args.Parse<AddRestorePointArgs>(args, false);
                functionArgs = funcArgs;
                function = () => AddRestorePoint(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.Remove)
            {
                var funcArgs = Args.Parse<RemoveRestorePointArgs>(args, false);
                functionArgs = funcArgs;
                function = () => RemoveRestorePoint(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.List)
            {
                var funcArgs = Args.Parse<ListRestorePointArgs>(args, false);
                functionArgs = funcArgs;
                function = ListRestorePoint;
            }
            else if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.Get)
            {
                var funcArgs = Args.Parse<GetRestorePointArgs>(args, false);
                functionArgs = funcArgs;
                function = () => GetRestorePoint(funcArgs);
            }
            else if (commandArgs.Command == Command.Enable)
            {
                // Enable, Disable, Restore and Restart test only the command, so any subcommand
                // given with them is ignored. The other Get and Set pairs below are still tried
                // only after these.
                var funcArgs = Args.Parse<EnableArgs>(args, false);
                functionArgs = funcArgs;
                function = () => Enable(funcArgs);
            }
            else if (commandArgs.Command == Command.Disable)
            {
                var funcArgs = Args.Parse<DisableArgs>(args, false);
                functionArgs = funcArgs;
                function = () => Disable(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.Frequency && commandArgs.Command == Command.Set)
            {
                var funcArgs = Args.Parse<SetFrequencyArgs>(args, false);
                functionArgs = funcArgs;
                function = () => SetFrequency(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.Frequency && commandArgs.Command == Command.Get)
            {
                var funcArgs = Args.Parse<GetFrequencyArgs>(args, false);
                functionArgs = funcArgs;
                function = () => GetFrequency(funcArgs);
            }
            else if (commandArgs.Command == Command.Restore)
            {
                var funcArgs = Args.Parse<RestoreArgs>(args, false);
                functionArgs = funcArgs;
                function = () => Restore(funcArgs);
            }
            else if (commandArgs.Command == Command.Restart)
            {
                var funcArgs = Args.Parse<RestartArgs>(args, false);
                functionArgs = funcArgs;
                function = () => Restart(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.LastStatus && commandArgs.Command == Command.Get)
            {
                var funcArgs = Args.Parse<GetLastStatusArgs>(args, false);
                functionArgs = funcArgs;
                function = () => GetLastStatus(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.DisableSr && commandArgs.Command == Command.Set)
            {
                var funcArgs = Args.Parse<SetDisableSrArgs>(args, false);
                functionArgs = funcArgs;
                function = () => SetDisableSr(funcArgs);
            }
            else if (commandArgs.SubCommand == Subcommand.DisableSr && commandArgs.Command == Command.Get)
            {
                var funcArgs = Args.Parse<GetDisableSrArgs>(args, false);
                functionArgs = funcArgs;
                function = () => GetDisableSr(funcArgs);
            }
            else
                throw new ArgumentException(
                    $"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
        }

        /// <summary>
        /// Writes the usage to any writer; Parse passes Log.ConsoleWriter. The version line reads
        /// the running assembly, so it follows the build.
        /// </summary>
        public static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine(
                $"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine("Usage         : system-restore [command] [subcommand] [arguments] " +
                             "[/LogPath <path>] [/LogLevel <level>]");
            writer.WriteLine("Descr         : a tool to create restore points and restore to them");
            writer.WriteLine("Note          : this program must be run with administrator privileges");
            // Enum.GetValues lists every member of the enum in declaration order, so these lines
            // follow any change to EventType or RestoreType.
            writer.WriteLine("EvenTypes     : " + string.Join(", ", Enum.GetValues<EventType>()));
            writer.WriteLine("RestoreTypes  : " + string.Join(", ", Enum.GetValues<RestoreType>()));
            writer.WriteLine($"Recommended   : {EventType.BeginSystemChange} {RestoreType.Checkpoint}");
            // The numbered steps are the intended order: enable protection, lift the frequency
            // limit, add a point, restore to it, then restart so the restore takes effect.
            writer.WriteLine("Typical Usage : 1. Enable /VolumeLetter \"\" /WaitTilEnabled true");
            writer.WriteLine(
                "                2. Set Frequency /Frequency 0 (system will now not ignore restore point creation just because there was another created recently)");
            writer.WriteLine(
                "                3. Add RestorePoint /Description \"my first checkpoint\" /EventType \"BeginSystemChange\" /RestoreType \"Checkpoint\"");
            writer.WriteLine(
                "                4. Restore /Description \"my first checkpoint\"");
            writer.WriteLine("                5. Restart");
            writer.WriteLine("Commands :");
            writer.WriteLine("Help");
            writer.WriteLine("   Display help");
            writer.WriteLine("   Usage: system-restore Help");
            writer.WriteLine("");
            writer.WriteLine("Add RestorePoint");
            writer.WriteLine("   Adds a new restore point");
            writer.WriteLine("   Usage: system-restore Add RestorePoint");
            writer.WriteLine("          /Description <descr>");
            writer.WriteLine("          /EventType <eventType>");
            writer.WriteLine("          /RestoreType <restoreType>");
            writer.WriteLine("Remove RestorePoint");
            writer.WriteLine("   Removes a restore point");
            writer.WriteLine("          /Description <descr> OR /SequenceNumber <int>");
            writer.WriteLine("List RestorePoint");
            writer.WriteLine("   Lists RestorePoints on the machine");
            writer.WriteLine("   Usage: system-restore List RestorePoint");
            writer.WriteLine("Get RestorePoint");
            writer.WriteLine("   Gets a RestorePoint");
            writer.WriteLine("   Usage: system-restore Get RestorePoint");
            writer.WriteLine("          /Description <descr> OR /SequenceNumber <int>");
            writer.WriteLine("");
            writer.WriteLine("Enable");
            writer.WriteLine("   Enables restore points on a volume");
            writer.WriteLine("   Usage: system-restore Enable");
            writer.WriteLine("          [/VolumeLetter <c:\\>] (default empty string \"\", means all)");
            writer.WriteLine("          [/WaitTilEnabled <bool>] (default true)");
            writer.WriteLine("Disable");
            writer.WriteLine("   Disables restore points on a volume");
            writer.WriteLine("   Usage: system-restore Disable");
            writer.WriteLine("          [/VolumeLetter <c:\\>] (default empty string \"\", means all)");
            writer.WriteLine("");
            writer.WriteLine("Set Frequency");
            writer.WriteLine("   Sets the frequency that restore points are allowed to be created");
            writer.WriteLine("   Note zero means unlimited");
            writer.WriteLine("   Usage: system-restore Set Frequency");
            writer.WriteLine("          /Frequency <int>");
            writer.WriteLine("Get Frequency");
            writer.WriteLine("   Gets the frequency that restore points are allowed to be created");
            writer.WriteLine("   Usage: system-restore Get Frequency");
            writer.WriteLine("");
            writer.WriteLine("Restore");
            writer.WriteLine("   Restores to a restore point");
            writer.WriteLine("   Usage: system-restore Restore");
            writer.WriteLine("          /Description <descr> OR /SequenceNumber <int>");
            writer.WriteLine("");
            writer.WriteLine("Restart");
            writer.WriteLine("   Restarts the machine");
            writer.WriteLine("   Usage: system-restore Restart");
            writer.WriteLine("          [/WaitSec <sec>] (default 15)");
            writer.WriteLine("Get LastStatus");
            // These numbers are the exit codes that GetLastStatus returns through its cast, so
            // they must stay in step with the status enum.
            writer.WriteLine("   Gets the status of the last restore: Failed (0), Successful (1), Interrupted (2)");
            writer.WriteLine("   Usage: system-restore Get LastStatus");
        }

        public static int AddRestorePoint(AddRestorePointArgs arguments)
        {
            // These defaults differ from the "Recommended" pair in the help text. A missing
            // description becomes "", which SystemRestore.AddRestorePoint rejects.
            SystemRestore.AddRestorePoint(arguments.Description ?? "",
                                          arguments.EventType ?? EventType.BeginNestedSystemChange,
                                          arguments.RestoreType ?? RestoreType.WindowsShutdown);
            // Returns 0 whenever SystemRestore returns without throwing.
            return 0;
        }

        public static int RemoveRestorePoint(RemoveRestorePointArgs arguments)
        {
            // Description takes precedence when both are given. With neither, -1 is passed
            // straight to the native delete call.
            if (!string.IsNullOrEmpty(arguments.Description))
                SystemRestore.DeleteRestorePoint(arguments.Description);
            else
                SystemRestore.DeleteRestorePoint(arguments.SequenceNumber ?? -1);
            return 0;
        }

        public static int ListRestorePoint()
        {
            // JsonStringEnumConverter writes enum values as their names rather than numbers. The
            // output is indented for reading at the console.
            var json = JsonSerializer.Serialize(
                SystemRestore.ListRestorePoints(),
                new JsonSerializerOptions
                {
                    WriteIndented = true, Converters = { new JsonStringEnumConverter() }
                });
            // Debug messages reach the log file but not the console, because Log writes only Info
            // and above to stderr. The JSON therefore shows once on stdout.
            Log.Debug(json);
            Console.WriteLine(json);
            return 0;
        }

        public static int GetRestorePoint(GetRestorePointArgs arguments)
        {
            // With no description and no sequence number this looks up -1 and normally prints JSON
            // null.
            var restorePoint = string.IsNullOrEmpty(arguments.Description)
                                   ? SystemRestore.GetRestorePoint(arguments.SequenceNumber ?? -1)
                                   : SystemRestore.GetRestorePoint(arguments.Description);
            // Same options as ListRestorePoint, so a single point prints in the same shape as an
            // element of the list.
            var json = JsonSerializer.Serialize(
                restorePoint,
                new JsonSerializerOptions
                {
                    WriteIndented = true, Converters = { new JsonStringEnumConverter() }
                });
            // Logged at Debug for the log file only; stdout gets the single copy below.
            Log.Debug(json);
            Console.WriteLine(json);
            return 0;
        }

        public static int Enable(EnableArgs arguments)
        {
            // An empty VolumeLetter means all volumes, as the help says. Waiting for protection to
            // be enabled is the default when WaitTilEnabled is not given.
            SystemRestore.Enable(arguments.VolumeLetter ?? "", arguments.WaitTilEnabled ?? true);
            return 0;
        }

        public static int Disable(DisableArgs arguments)
        {
            // The same empty-means-all default as Enable. There is no wait option here.
            SystemRestore.Disable(arguments.VolumeLetter ?? "");
            return 0;
        }

        public static int SetFrequency(SetFrequencyArgs arguments)
        {
            // Null is passed through here, which makes SystemRestore delete the registry value
            // rather than set it to 0.
            SystemRestore.SetFrequency(arguments.Frequency);
            return 0;
        }

        public static int GetFrequency(GetFrequencyArgs arguments)
        {
            // The result can be null. The ?. in the next call then hands null to Log.Debug rather
            // than throwing.
            var frequency = SystemRestore.GetFrequency();
            Log.Debug(frequency?.ToString());
            // Writes nothing when the registry value is missing or not an integer.
            Console.Write(frequency);
            return 0;
        }

        public static int Restore(RestoreArgs arguments)
        {
            // The sequence number is used only when no description is given. With neither, "" is
            // passed and rejected by validation.
            if (string.IsNullOrEmpty(arguments.Description) && arguments.SequenceNumber != null)
                SystemRestore.Restore(arguments.SequenceNumber.Value);
            else
                SystemRestore.Restore(arguments.Description ?? "");
            return 0;
        }

        public static int Restart(RestartArgs arguments)
        {
            // Waits 15 seconds before the restart when /WaitSec is not given, matching the default
            // shown in the help.
            SystemRestore.RestartMachine(arguments.WaitSec ?? 15);
            return 0;
        }

        /// <summary>
        /// The exit code is the status itself, so 0 means the last restore Failed, not that this
        /// command failed.
        /// </summary>
        public static int GetLastStatus(GetLastStatusArgs arguments)
        {
            // Whatever status the call reports becomes the process exit code. For example,
            // Interrupted exits with 2 and Successful with 1.
            var status = SystemRestore.GetLastRestoreStatus();
            Log.Debug(status.ToString());
            return (int)status;
        }

        public static int SetDisableSr(SetDisableSrArgs arguments)
        {
            // DisableSr is passed through exactly as parsed, with no default applied here.
            SystemRestore.SetDisableSr(arguments.DisableSr);
            return 0;
        }

        public static int GetDisableSr(GetDisableSrArgs arguments)
        {
            // May be null. Log.Debug then receives null through the ?. and Console.Write prints
            // nothing.
            var disableSr = SystemRestore.GetDisableSr();
            Log.Debug(disableSr?.ToString());
            // Writes nothing when the policy value is absent.
            Console.Write(disableSr);
            return 0;
        }
    }
}
