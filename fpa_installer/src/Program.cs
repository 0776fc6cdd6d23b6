/*
 * Entry point that hands parsing, help and logging setup to a shared console-app host, then runs
 * the command chosen by Parse. Parse reads the global CommandArgs first, then either prints help
 * or refuses to run without administrator rights. Otherwise it parses the same arguments again
 * into the options class for the chosen command and sub-command. Each command becomes a Func<int>
 * that forwards its options to Installer or Eula and turns the outcome into the process exit code.
 */
using fpa_installer.Internal;
using lw.log;
using lw.system.console_app;
using lw.system.security.principal;
using System;
using System.Linq;
using System.Reflection;
using lw.arg_parser;
using System.IO;

namespace fpa_installer {
    /// <summary>
    /// main component that installs or uninstalls agent or primary, or groups of both on a machine
    /// </summary>
    class Program {
        /// <summary>
        /// app entry point
        /// parse and then launch requested action
        /// </summary>
        public static int Main(string[] args) {

            // The lambdas tell the host when help was asked for (the Help command or the Help
            // flag), which log level and log path to use, and which method picks the command to
            // run.
            return lw.system.console_app.Program.Main<CommandArgs, Program>(args, (arguments) => arguments.Command == Command.Help || arguments.Help==true, (arguments) => arguments.LogLevel, (arguments) => arguments.LogPath, Parse);
        }

        /// <summary>
        /// Writes to whatever TextWriter is passed; Parse passes Log.ConsoleWriter. The version
        /// shown comes from the assembly metadata.
        /// </summary>
        public static void PrintHelp(TextWriter writer) {
            writer.WriteLine($@"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine($@"Usage    : fpa-installer [command] [subcommand] [arguments]");
            writer.WriteLine($@"           [/LogPath <path>] (default %temp%\fpa)");
            writer.WriteLine($@"           [/LogLevel <level>] (default Debug)");
            writer.WriteLine($@"Descr    : Installer for FlexApp Packaging Automation (FPA), includes .net core 5 runtime, if needed");
            writer.WriteLine($@"Note     : This installer MUST be run with elevated administrator privileges!");
            writer.WriteLine($@"Commands :");

            writer.WriteLine($@"Help");
            writer.WriteLine($@"   Display help");
            writer.WriteLine($"   Usage: fpa-installer Help");

            writer.WriteLine($@"Eula");
            writer.WriteLine($@"   Extracts the embedded End-User License Agreement (EULA) to disk for review");
            writer.WriteLine($@"   Usage: fpa-installer Eula");
            writer.WriteLine($@"          [/Path <folder>] (defaults to %userprofile%\desktop)");

            writer.WriteLine($"Install Agent");
            writer.WriteLine($"   Installs FPA Packaging Capture Agent");
            writer.WriteLine($@"   Usage: fpa-installer Install Agent");
            writer.WriteLine($@"          /AgentUsername <user> /AgentPassword <pass>");
            writer.WriteLine($@"          [/Path <folder>] (defaults to %ProgramFiles(x86)%\Liquidware Labs\Flexapp Packaging Automation)");
            writer.WriteLine($@"          [/Temp <folder>] (defaults to %temp%)");
            writer.WriteLine($@"          [/ServiceUsername <domain\user> /ServicePassword <pass>]");
            writer.WriteLine($@"             (if username is blank, a user named fpa_services will be created.  Use username 'local system' to install as local system.)");
            writer.WriteLine($@"          [/Port <port>] (defaults to 9074)");
            writer.WriteLine($@"          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
            writer.WriteLine($@"          [/CertificateFile <path\cert.pfx> [/CertPassword <pass>]]");
            writer.WriteLine($@"          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword ""<pass>"" (auto add agent to primary)");
            writer.WriteLine($@"          [/SkipOptimizations] (skip os optimizations)");
            writer.WriteLine($@"          [/SkipRuntimes] (skip installing runtimes)");
            writer.WriteLine($@"          [/Fa1LicenseFile <path\FlexApp_One.lic>] (copies fa1 license file into bundler subfolder)");
            writer.WriteLine($@"          /AcceptEula");

            writer.WriteLine($@"Install Primary");
            writer.WriteLine($@"   Installs FPA Primary Packaging Manager");
            writer.WriteLine($@"   Usage: fpa-installer Install Primary");
            writer.WriteLine($@"          /PrimaryUsername <user> /PrimaryPassword <pass>");
            writer.WriteLine($@"          [/Path <folder>] (defaults to %ProgramFiles(x86)%\Liquidware Labs\Flexapp Packaging Automation)");
            writer.WriteLine($@"          [/Temp <folder>] (defaults to %temp%)");
            writer.WriteLine($@"          [/ServiceUsername <domain\user> /ServicePassword <pass>]");
            writer.WriteLine($@"          [/Port <port> (default to 9075)]");
            writer.WriteLine($@"          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
            writer.WriteLine($@"          [/CertificateFile <path\cert.pfx> [/CertPassword <pass>]]");
            writer.WriteLine($@"          /AcceptEula");

            writer.WriteLine($@"Install");
            writer.WriteLine($@"   Installs FPA Remote Packaging CLI  (Automatically uninstalls any FPA services that may already exist!)");
            writer.WriteLine($@"   Usage: fpa-installer Install");
            writer.WriteLine($@"          [/Path <folder>] (defaults to %ProgramFiles(x86)%\Liquidware Labs\Flexapp Packaging Automation)");
            writer.WriteLine($@"          [/Temp <folder>] (defaults to %temp%)");
            writer.WriteLine($@"          /AcceptEula");

            writer.WriteLine($@"Uninstall");
            writer.WriteLine($@"   Removes all services, files (does not uninstall .net core 5 runtime or clear the known agents list)");
            writer.WriteLine($@"   Usage: fpa-installer Uninstall");
            writer.WriteLine($@"          [/Path <folder>] (defaults to path provided during install)");
            writer.WriteLine($@"          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword ""<pass>"" (auto remove agent from primary)");
        }

        /// <summary>
        /// parsing callback, should handle either parsing itself or call this function.
        /// </summary>
        /// <param name="commandArgs">global arguments object</param>
        /// <param name="functionArgs">command line arguments object for this run</param>
        /// <param name="function">function the args are parsed for to execute</param>
        private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs, out Func<int> function) {
            //use arg_parser to parse into output arguments object
            commandArgs = Args.Parse<CommandArgs>(args, true);
            // Out parameters cannot be used inside lambdas in C#, so the Install, InstallPrimary,
            // InstallAgent and Uninstall closures capture this local copy instead.
            var cmdArgs = commandArgs;

            // Help is checked before the administrator test, so help works from a non-elevated
            // prompt. CommandArgs sets Command to Help in its constructor.
            if (commandArgs.Command == Command.Help) {
                functionArgs = commandArgs;
                function = () => {
                    PrintHelp(Log.ConsoleWriter);
                    return 0;
                };
                return;
            }

            // check we are admin
            if (!Identity.IsAdministrator()) {
                // A non-admin run does not throw; it becomes a function that logs an error and
                // returns -1 as the exit code.
                functionArgs = commandArgs;
                function = () => {
                    Log.Error("this program must be run with administrator privileges");
                    return -1;
                };
                return;
            }


            //detect additional function and parse into output arguments for that function
            if(commandArgs.SubCommand == null && commandArgs.Command == Command.Extract) {
                // Each branch parses the full argument list again into that command's own options
                // class. The pair of Command and SubCommand picks the branch.
                var funcArgs = Args.Parse<ExtractArgs>(args, true);
                functionArgs = funcArgs;
                function = () => Extract(funcArgs);
                return;

            } else if(commandArgs.SubCommand == null && commandArgs.Command == Command.Install) {
                var funcArgs = Args.Parse<InstallArgs>(args, true);
                functionArgs = funcArgs;
                function = () => Install(funcArgs, cmdArgs);
                return;
            
            } else if(commandArgs.SubCommand == Subcommand.Primary && commandArgs.Command == Command.Install) {
                var funcArgs = Args.Parse<InstallPrimaryArgs>(args, true);
                functionArgs = funcArgs;
                function = () => InstallPrimary(funcArgs, cmdArgs);
                return;

            } else if(commandArgs.SubCommand== Subcommand.Agent && commandArgs.Command == Command.Install) {
                var funcArgs = Args.Parse<InstallAgentArgs>(args, true);
                functionArgs = funcArgs;
                function = () => InstallAgent(funcArgs, cmdArgs);
                return;

            } else if(commandArgs.SubCommand == null && commandArgs.Command == Command.Uninstall) {
                var funcArgs = Args.Parse<UninstallArgs>(args, true);
                functionArgs = funcArgs;
                function = () => Uninstall(funcArgs, cmdArgs);
                return;

            } else if(commandArgs.SubCommand == null && commandArgs.Command == Command.Eula) {
                var funcArgs = Args.Parse<EulaArgs>(args, true);
                functionArgs = funcArgs;
                function = () => Eula(funcArgs);
                return;

            } else {
                // Any other pair ends here, for example Uninstall with SubCommand Agent, or Eula
                // with SubCommand Primary.
                throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
            }
        }


        /// <summary>
        /// command invocation for extract command
        /// </summary>
        private static int Extract(ExtractArgs arguments) {
            // Always exits with 0; errors from Installer.Extract leave as exceptions.
            Installer.Extract(arguments.Path);
            return 0;
        }

        /// <summary>
        /// command invocation for install command
        /// </summary>
        private static int Install(InstallArgs arguments, CommandArgs commandArgs) {
            // Passes no sub-name, so the add/remove programs description is AppName alone. A true
            // result, including a refused EULA, gives exit code 1.
            var warning = Installer.Install(default, arguments.Path, arguments.Temp, arguments.AcceptEula, commandArgs.LogLevel, commandArgs.LogPath);
            return warning ? 1 : 0;
        }

        /// <summary>
        /// command invocation for install primary command
        /// </summary>
        private static int InstallPrimary(InstallPrimaryArgs arguments, CommandArgs commandArgs) {
            // The exit code is InstallPrimary's own: 0 on success, 1 when the EULA was not
            // accepted.
            return Installer.InstallPrimary(arguments.Path, arguments.Temp, arguments.Port, arguments.ServiceUsername, arguments.ServicePassword, arguments.ServiceLogLevel, arguments.ServiceLogPath, arguments.PrimaryUsername, arguments.PrimaryPassword, arguments.NoAuth, arguments.CertificateFile, arguments.CertificatePassword, arguments.AcceptEula, commandArgs.LogLevel, commandArgs.LogPath);
        }

        /// <summary>
        /// command invocation for install agent command
        /// </summary>
        private static int InstallAgent(InstallAgentArgs arguments, CommandArgs commandArgs) {
            // The exit code is InstallAgent's own: 0 on success, 1 when the EULA was not accepted.
            return Installer.InstallAgent(arguments.Path, arguments.Temp, arguments.Port, arguments.ServiceUsername, arguments.ServicePassword, arguments.ServiceLogLevel, arguments.ServiceLogPath, arguments.AgentUsername, arguments.AgentPassword, arguments.NoAuth, arguments.CertificateFile, arguments.CertificatePassword, arguments.PrimaryAddress, arguments.PrimaryUsername, arguments.PrimaryPassword, arguments.SkipOptimizations, arguments.SkipRuntimes, arguments.Fa1LicenseFile, arguments.AcceptEula, commandArgs.LogLevel, commandArgs.LogPath);
        }

        /// <summary>
        /// command invocation for uninstall command
        /// </summary>
        private static int Uninstall(UninstallArgs arguments, CommandArgs commandArgs) {
            // runCleanup is true here, and the warning result is dropped, so uninstall exits with
            // 0 unless it throws.
            Installer.Uninstall(arguments.Path, commandArgs.LogLevel, commandArgs.LogPath, true, arguments.PrimaryAddress, arguments.PrimaryUsername, arguments.PrimaryPassword);
            return 0;
        }

        /// <summary>
        /// command invocation for eula command
        /// </summary>
        private static int Eula(EulaArgs arguments) {
            // Fully qualified because the method named Eula in Program hides the Eula class at
            // this point.
            fpa_installer.Eula.Extract(arguments.Path);
            return 0;
        }
    }
}
