/*
 * Runs the agent-client command line. The shared console-app host parses a CommandArgs first and
 * uses it to decide whether to show help and where and how verbosely to log, then calls Parse to
 * choose the handler. Parse re-parses the same raw arguments into a command-specific argument
 * class and returns a Func<int> whose result is the command's exit code. Create Package, Get Job
 * and Get Status share one pattern: optionally load and rewrite an arguments file, take each
 * connection setting from the command line first, then the file, then a built-in default, and call
 * AgentClient. Create ArgFile only saves its arguments to such a file.
 */
#nullable enable

using agent_client.Internal;
using lw.arg_parser;
using lw.log;
using lw.system.console_app;
using lw.system.job_management;
using lw.system.reflection;
using lw.system.text.json;
using lw.system.validation;
using System;
using System.IO;

namespace agent_client
{
    class Program
    {
        public static int Main(string[] args)
        {
            // The first lambda decides when help is shown: the Help command, or the Help flag set
            // to true. A null flag counts as false.
            return lw.system.console_app.Program.Main<CommandArgs, Program>(args,
                (a => a.Command == agent_client.Command.Help || a.Help == true),
                // getLogLevel
                (a => a.LogLevel),
                // getLogPath
                a => a.LogPath,
                Parse);
        }

        private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs, out Func<int> function)
        {
            // The whole argument array is parsed here and parsed again in the chosen branch below
            // into a narrower type, so a single command line feeds two parsers.
            commandArgs = Args.Parse<CommandArgs>(args, true);

            // The CommandArgs constructor sets Command to Help, so if the parser leaves Command
            // unset, this branch prints help and returns 0.
            if (commandArgs.Command == Command.Help)
            {
                functionArgs = commandArgs;
                function = () =>
                {
                    PrintHelp(Log.ConsoleWriter);
                    return 0;
                };
                return;
            }
            // Dispatch needs both words: Command and SubCommand together select one of four
            // handlers, and any other pair falls through to the ArgumentException at the end.
            if (commandArgs.SubCommand == Subcommand.Package && commandArgs.Command == Command.Create)
            {
                var funcArgs = Args.Parse<CreatePackageArgs>(args, true);
                functionArgs = funcArgs;
                // C# forbids capturing an out parameter inside a lambda, so commandArgs is copied
                // to a local before the closure uses it.
                var parsedCommandArgs = commandArgs;
                function = () => CreatePackage(funcArgs, parsedCommandArgs);
                return;
            }
            if (commandArgs.SubCommand == Subcommand.ArgFile && commandArgs.Command == Command.Create)
            {
                var funcArgs = Args.Parse<CreateArgFileArgs>(args, true);
                functionArgs = funcArgs;
                function = () => CreateArgFile(funcArgs);
                return;
            }
            if (commandArgs.SubCommand == Subcommand.Job && commandArgs.Command == Command.Get)
            {
                var funcArgs = Args.Parse<GetJobArgs>(args, true);
                functionArgs = funcArgs;
                var parsedCommandArgs = commandArgs;
                function = () => GetJob(funcArgs, parsedCommandArgs);
                return;
            }
            if (commandArgs.SubCommand == Subcommand.Status && commandArgs.Command == Command.Get)
            {
                var funcArgs = Args.Parse<GetStatusArgs>(args, true);
                functionArgs = funcArgs;
                var parsedCommandArgs = commandArgs;
                function = () => GetStatus(funcArgs, parsedCommandArgs);
                return;
            }
            // For example, Get Package reaches this point, and so does Create with no subcommand;
            // both words, even if empty, appear in the message.
            throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
        }

        /// <summary>
        /// The App line reads the name and version from this assembly's metadata, so it follows the
        /// build instead of being fixed text.
        /// </summary>
        public static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine("Usage    : agent-client [command] [arguments]");
            writer.WriteLine("           [/LogPath <path>] (default %temp%\\fpa)");
            writer.WriteLine("           [/LogLevel <level>] (default Debug)");
            writer.WriteLine("Descr    : a tool to communicate with the agent services rest api");
            writer.WriteLine("Commands :");
            writer.WriteLine("Help");
            writer.WriteLine("   Display help");
            writer.WriteLine("   Usage: agent-client Help");
            writer.WriteLine("Create Package");
            writer.WriteLine("   Creates a new package");
            writer.WriteLine("   Usage: agent-client Create Package");
            writer.WriteLine("          [/AgentAddress <https://server:9074>] /AgentUsername <user> /AgentPassword \"<pass>\"");
            writer.WriteLine("          [/ArgFile <path\\agent-client.args.json>]");
            writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
            writer.WriteLine("          /Name <name>");
            writer.WriteLine("          /Path <path> [/PathUsername <domain\\user> /PathPassword \"<pass>\"]");
            writer.WriteLine("          /Path <s3://bucket/folder> [/PathUsername <access key> /PathPassword <secret key>]");
            writer.WriteLine("          /Path <az://bucket/folder> [/PathUsername <account name> /PathPassword <account key>]");
            writer.WriteLine("          /Path <gs://bucket/folder> [/PathPassword <path\\credential.json>]");
            writer.WriteLine("             (Specifies the folder where the packages will be created)");
            writer.WriteLine("             (Specifying a path ending in .vhdx will perform an extend of an existing package)");
            writer.WriteLine("             (Specifying a path username of IAM will allow use of amazone s3 IAM credentials, config)");
            writer.WriteLine("          [/CustomStorageUrl <url> (custom s3 service url or azure endpoint suffix)]");
            writer.WriteLine("          [/SizeGb <Gbs>] (defaults to 20GB)");
            writer.WriteLine("          [/Fixed] (Creates a fixed vhdx instead of the default expandable)");
            writer.WriteLine("          [/Test] (Leaves some .bmp files behind to make it easier to see what shortcuts were captured)");
            writer.WriteLine("          [/PuAddress <https://pu.server:8000>] [/PuUsername <domain\\user> /PuPassword \"<pass>\"] (Registers new packages in inventory)");
            writer.WriteLine("          /Installer <path\\installer.exe> [/InstallerUsername <domain\\user> /InstallerPassword \"<pass>\"]");
            writer.WriteLine("          [/InstallerArgs <args>]");
            writer.WriteLine("          [/InstallerExitCode <int>] (Expected installer exit code, else error.  default 0)");
            writer.WriteLine("          [/InstallerTimeoutMs <ms>] (How long to wait for the installer to finish, else error.  default 1hr)");
            writer.WriteLine("          [/WaitAfterInstallerExitsMs <ms>] (Wait after installer exits before completing capture. default 0)");
            writer.WriteLine("          [/DontCopyInstallerLocal] (Won't copy the installer locally before running the installer)");
            writer.WriteLine("          [/CopyInstallerFolderLocal] (if true will copy the entire folder the installer is in locally.  default false.  if true /DontCopyInstallerLocal will be ignored)");
            writer.WriteLine("          [/InstallerFolder <path>] (copy this folder instead of folder installer is in.  if specified, /DontCopyInstallerLocal will be ignored)");
            writer.WriteLine("          [/NoHCCapture>] (Don't use high availability capture mode.  default false)");
            writer.WriteLine("          [/NoSystemRestore] (Do not perform a System Restore rollback at the end of the capture/extend)");
            writer.WriteLine("          [/AltRestoreCmd <path\\file>] (Instead of using System Restore, use a cmd to rollback, implies /NoSystemRestore)");
            writer.WriteLine("          [/AltRestoreCmdArgs <args>]");
            writer.WriteLine("          [/Installer2 <path\\installer.exe> [/InstallerArgs2 <args>] [/InstallerExitCode2 <int>]]");
            writer.WriteLine("          [/Installer3 <path\\installer.exe> [/InstallerArgs3 <args>] [/InstallerExitCode3 <int>]]");
            writer.WriteLine("          [/PreActivationScript <path\\file>] [/PostActivationScript <path\\file>]");
            writer.WriteLine("          [/PreDeactivationScript <path\\file>] [/PostDeactivationScript <path\\file>]");
            writer.WriteLine("          [/NoCallToHome] (Don't send installer and installer args data to Renvetor)");
            writer.WriteLine("          [/PackageVersion <major.minor.build.revision>] (User specified version to help track package changes)");
            writer.WriteLine("          [/DontCreateFlexAppOne] (Don't automatically create a flexappone package too)");
            writer.WriteLine("          [/FlexAppOneCliOverride <args>] (Custom flexappone bundler.exe command line args)");
            writer.WriteLine("          [/DontCaptureUserProfileData] (Don't capture user profile data)");
            writer.WriteLine("          [/DontCapture] (Don't capture at all, just install)");
            writer.WriteLine("          [/PackagesXml] (write a copy of package info into the specified packages.xml, primarily used by fpc in a 'offline' mode)");
            writer.WriteLine("          [/PuConfiguration <configname>] (Replaces existing package in specified configuration with created package. /PackageVersion and /PuFilter must match existing package)");
            writer.WriteLine("          [/PuFilter <filtername>] (add created package to flexapp rule with specified filter.  requires /PuConfiguration)");
            writer.WriteLine("          [/PuDescription <descr>] (description to use when adding flexapp rule.  requires /PuConfiguration)");
            writer.WriteLine("Create ArgFile");
            writer.WriteLine("   Create an args.json file that contains arguments for this binary");
            writer.WriteLine("   Use a args.json file to avoid have to include the same parameters over and over in a command line");
            writer.WriteLine("   Usage: agent-client Create ArgFile");
            writer.WriteLine("          /ArgFile <path\\agent-client.args.json>");
            writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
            writer.WriteLine("          [---any parameter used by 'Create Package' command is also supported here---]");
            writer.WriteLine("Get Job");
            writer.WriteLine("   Gets info on an existing job");
            writer.WriteLine("   Usage: agent-client Get Job");
            writer.WriteLine("          [/AgentAddress <https://server:port>] /AgentUsername <user> /AgentPassword \"<pass>\"");
            writer.WriteLine("          [/ArgFile <path\\agent-client.args.json>]");
            writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
            writer.WriteLine("          [/Id <id>]");
            writer.WriteLine("Get Status");
            writer.WriteLine("   Gets status info on the agent-service");
            writer.WriteLine("   Usage: agent-client Get Status");
            writer.WriteLine("          [/AgentAddress <https://server:port>] /AgentUsername <user> /AgentPassword \"<pass>\"");
            writer.WriteLine("          [/ArgFile <path\\agent-client.args.json>]");
            writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        }

        /// <summary>
        /// Exit codes are -1 when no job comes back or the job ended in Error, -2 when it was
        /// Cancelled, and 0 otherwise. The job JSON is written to standard output before the status
        /// is checked, so failed jobs are still printed. Exceptions from AgentClient are not caught
        /// here.
        /// </summary>
        public static int CreatePackage(CreatePackageArgs createPackageArgs, CommandArgs commandArgs)
        {
            // args file
            ArgumentsFile? argsFile = null;
            if (!string.IsNullOrEmpty(createPackageArgs.ArgFile))
            {
                Validate.File(nameof(createPackageArgs.ArgFile), createPackageArgs.ArgFile);
                // The file is read with the Crypto and CryptoKey given on the command line. A null
                // result leaves argsFile null, and the address and credentials then fall back past
                // it.
                argsFile = ArgumentsFileDb.Get(createPackageArgs.ArgFile, createPackageArgs.Crypto, createPackageArgs.CryptoKey, false);
                if (argsFile != null)
                {
                    // A file that loaded is written straight back to the same path with the same
                    // crypto settings; nothing in this method changes it in between.
                    ArgumentsFileDb.Create(argsFile, createPackageArgs.ArgFile, createPackageArgs.Crypto, createPackageArgs.CryptoKey);
                }
                Printer.Print(argsFile, Log.DebugWriter, nameof(ArgumentsFile));
                // Copier.Coalesce receives the loaded file and the command-line arguments.
                // createPackageArgs, which is the object sent to the agent, is printed to the
                // debug log afterwards.
                Copier.Coalesce(argsFile, createPackageArgs);
                Printer.Print(createPackageArgs, Log.DebugWriter, nameof(createPackageArgs));
            }


            // coalesce command con args and file args
            var address = createPackageArgs.AgentAddress ?? argsFile?.AgentAddress ?? CommandArgs.DefaultAgentAddress;
            var username = createPackageArgs.AgentUsername ?? argsFile?.AgentUsername;
            var password = createPackageArgs.AgentPassword ?? argsFile?.AgentPassword;

            // The fallback chain above always ends in a non-null constant, so this call gets a
            // non-null address even though AgentClient.CreatePackage does not check it.
            var job = AgentClient.CreatePackage(createPackageArgs, address, username, password);


            if (job == null)
                return -1;
            var jsonString = JsonSerializerUtil.SerializeToString(job);
            Log.Debug(jsonString);
            Console.WriteLine(jsonString);


            if (job.JobStatus == JobStatus.Error)
                return -1;

            if (job.JobStatus == JobStatus.Cancelled)
                return -2;

            return 0;
        }
        /// <summary>
        /// Copier.Copy fills a new ArgumentsFile from the parsed arguments, and
        /// ArgumentsFileDb.Create saves it at ArgFile using the given Crypto and CryptoKey. The
        /// result is 0 whenever neither call throws.
        /// </summary>
        public static int CreateArgFile(CreateArgFileArgs arguments)
        {
            // Save the args to a file method
            ArgumentsFileDb.Create(Copier.Copy<CreateArgFileArgs, ArgumentsFile>(arguments, new ArgumentsFile()), arguments.ArgFile, arguments.Crypto, arguments.CryptoKey);
            return 0;
        }
        /// <summary>
        /// Loads an optional arguments file the same way CreatePackage does, but takes only the
        /// address and credentials from it; package options in the file play no part. Returns -1
        /// when no job comes back, and 0 after printing the job as JSON.
        /// </summary>
        public static int GetJob(GetJobArgs arguments, CommandArgs commandArgs)
        {
            // args file
            ArgumentsFile? argsFile = null;
            if (!string.IsNullOrEmpty(arguments.ArgFile))
            {
                Validate.File(nameof(arguments.ArgFile), arguments.ArgFile);
                argsFile = ArgumentsFileDb.Get(arguments.ArgFile, arguments.Crypto, arguments.CryptoKey, false);
                if (argsFile != null)
                {
                    ArgumentsFileDb.Create(argsFile, arguments.ArgFile, arguments.Crypto, arguments.CryptoKey);
                }
                Printer.Print(argsFile, Log.DebugWriter, nameof(ArgumentsFile));
            }

            // coalesce command con args and file args
            var id = arguments.Id ?? "";
            // A missing Id becomes an empty string, which AgentWebClient appends to api/job/
            // unchanged. The address falls back from the command line to the file and then to the
            // localhost default.
            var address = arguments.AgentAddress ?? argsFile?.AgentAddress ?? CommandArgs.DefaultAgentAddress;
            var username = arguments.AgentUsername ?? argsFile?.AgentUsername;
            var password = arguments.AgentPassword ?? argsFile?.AgentPassword;

            var job = AgentClient.GetJob(id, address, username, password);

            if (job == null)
                return -1;
            var jsonString = JsonSerializerUtil.SerializeToString(job);
            Log.Debug(jsonString);
            Console.WriteLine(jsonString);

            return 0;
        }
        /// <summary>
        /// Reports the agent as Working, Available or Incommunicado and returns 1 only when it is
        /// busy. Any exception from the status call, including an empty address or a failed
        /// request, is caught and reported as Incommunicado with exit code 0.
        /// </summary>
        public static int GetStatus(GetStatusArgs arguments, CommandArgs commandArgs)
        {
            // args file
            ArgumentsFile? argsFile = null;
            if (!string.IsNullOrEmpty(arguments.ArgFile))
            {
                Validate.File(nameof(arguments.ArgFile), arguments.ArgFile);
                argsFile = ArgumentsFileDb.Get(arguments.ArgFile, arguments.Crypto, arguments.CryptoKey, false);
                if (argsFile != null)
                {
                    ArgumentsFileDb.Create(argsFile, arguments.ArgFile, arguments.Crypto, arguments.CryptoKey);
                }
                Printer.Print(argsFile, Log.DebugWriter, nameof(ArgumentsFile));
            }

            // coalesce command con args and file args
            var address = arguments.AgentAddress ?? argsFile?.AgentAddress ?? CommandArgs.DefaultAgentAddress;
            var username = arguments.AgentUsername ?? argsFile?.AgentUsername;
            var password = arguments.AgentPassword ?? argsFile?.AgentPassword;
            string resultMessage;
            // busy starts false, so a failed call leads to exit code 0 rather than 1.
            bool busy = false;
            try
            {
                busy = AgentClient.GetStatus(address, username, password);
                resultMessage = busy ? "Working" : "Available";
            }
            catch (Exception exception)
            {
                Log.Debug(exception.Message);
                resultMessage = "Incommunicado";
            }
            Log.Debug(resultMessage);
            Console.WriteLine($"Agent <{address}> is <{resultMessage}>");
            if (busy)
            {
                return 1;
            }
            return 0;
        }
    }
}
