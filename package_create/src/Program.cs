/*
 * Runs the package-create console tool. Main hands the raw arguments, the parser and a set of
 * callbacks to a shared console-app runner, which uses them to find the log level, the log path
 * and the command name, and to choose between PrintHelp and RunCommand. RunCommand first checks
 * administrator rights and opens a log file for the package, then dispatches on the parsed
 * command. Package creates a new disk-image package or extends an existing one, ArgFile saves the
 * arguments to a file, and Test runs an in-process self test. For Package, the long result of
 * create or extend is returned as an int.
 */
using fpa_model;
using lw.log;
using lw.system.console_app;
using lw.system.io;
using lw.system.reflection;
using lw.system.security.cryptography;
using lw.system.security.principal;
using lw.system.validation;
using pu_model;
using System;
using System.IO;
using System.Reflection;

namespace package_create
{
    internal class Program
    {
        public const int TimeoutErrorCode = -202983453;

        /// <summary>
        /// Test.Run also calls this method directly, with string arrays. Each lambda reads one
        /// setting from the parsed Arguments. Help is chosen either by the Help command or by a
        /// Help flag that is exactly true, so a null flag counts as no help. The command name is
        /// null when no command was parsed, because of the null-conditional call. Arguments.Parse
        /// is passed in as the parser, so parsing happens inside the runner and not here.
        /// </summary>
        public static int Main(string[] args)
        {
            return lw.system.console_app.Program.Main<Arguments, Program>(
                args,
                (arguments => { return arguments.Command == Command.Help || arguments.Help == true; }),
                (arguments => { return arguments.LogLevel; }),
                (arguments => { return arguments.LogPath; }),
                (arguments => { return arguments.Command?.ToString(); }),
                PrintHelp,
                RunCommand,
                Arguments.Parse);
        }

        /// <summary>
        /// Writes the usage text to the given writer. The first line takes the tool name and
        /// version from this assembly's metadata, so it follows whatever the build stamps there.
        /// Every doubled backslash and backslash-quote in these literals is a C# escape and prints
        /// as a single character.
        /// </summary>
        public static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine("Usage    : package-create [command] [arguments]");
            writer.WriteLine("           [/LogPath <path>] (default %temp%\\fpa)");
            writer.WriteLine("           [/LogLevel <level>] (default Debug)");
            writer.WriteLine("Descr    : a tool to create flexapp vhd packages, it will create the vhd, begin capture");
            writer.WriteLine("           launch an installer, end capture, and publish the package to profileunity");
            // After C# unescaping, the example prints as /InstallerArgs "/install /switch /path
            // \"quotedpath\"", which is the exact form users are told to type.
            writer.WriteLine("Note     : /InstallerArgs (if any) must be quoted, be the last parameter, and inner quotes must be escaped with \\");
            writer.WriteLine("           for example: /InstallerArgs \"/install /switch /path \\\"quotedpath\\\"\"");
            writer.WriteLine("Note     : if /Installer points to a .msi, then /InstallerArgs will automatically be set to /i \"<installer.msi>\" /qn and /Installer will implicitly become msiexe.exe");
            writer.WriteLine("           you can still use /InstallerArgs to provide additional args in this scenario");
            writer.WriteLine("Note     : if multiple paths are provided to network shares, multiple credentials are provided, and they are to the same server then either only use one set of credentials, or make the second reference to the server be via ip. Otherwise the tool will fail with the message:'Multiple connections to a server or shared resource by the same user, using more than one user name, are not allowed. Disconnect all previous connections to the server or shared resource and try again.'");
            writer.WriteLine("Note     : this program must be run with administrator privileges");
            writer.WriteLine("Commands :");
            writer.WriteLine("Help");
            writer.WriteLine("   Display help");
            writer.WriteLine("   Usage: package-create Help");
            writer.WriteLine("Package");
            writer.WriteLine("   Create a vhd based flexapp package, returns installer exit code");
            writer.WriteLine("   Usage: package-create Package");
            writer.WriteLine("          /Name <name>");
            writer.WriteLine("          /Path <path> [/PathUsername <domain\\user> /PathPassword \"<pass>\"]");
            writer.WriteLine("          /Path <s3://bucket/folder> [/PathUsername <access key> /PathPassword <secret key>]");
            writer.WriteLine("          /Path <az://bucket/folder> [/PathUsername <account name> /PathPassword <account key>]");
            writer.WriteLine("          /Path <gs://bucket/folder> [/PathPassword <path\\credential.json>]");
            writer.WriteLine("             (Specifies the folder where the packages will be created)");
            writer.WriteLine("             (Specifying a path ending in .vhdx will perform an extend of an existing package)");
            writer.WriteLine("             (Specifying a path username of IAM will allow use of amazone s3 IAM credentials, config)");
            writer.WriteLine("          [/CustomStorageUrl <url> (custom s3 service url or azure endpoint suffix)]");
            writer.WriteLine("          [/SizeGb <GBs>] (defaults to 20GB)");
            writer.WriteLine("          [/Fixed] (Creates a fixed vhdx instead of the default expandable)");
            writer.WriteLine("          [/Test] (Leaves some .bmp files behind to make it easier to see what shortcuts were captured)");
            writer.WriteLine("          [/PuAddress <https://pu.server:8000>] [/PuUsername <domain\\user> /PuPassword \"<pass>\"] (Registers new packages in inventory)");
            writer.WriteLine("          /Installer <path\\installer.exe> [/InstallerUsername <domain\\user> /InstallerPassword \"<pass>\"]");
            writer.WriteLine("          [/InstallerArgs <args>]");
            writer.WriteLine("          [/InstallerExitCode <int>] (Expected installer exit code, else error.  default 0)");
            writer.WriteLine("          [/InstallerTimeoutMs <ms>] (How long to wait for the installer to finish, else error.  default 1hr)");
            writer.WriteLine("          [/WaitAfterInstallerExitsMs <ms>] (Wait after installer exits before completing capture. default 0)");
            writer.WriteLine("          [/DontCopyInstallerLocal] (Won't copy the installer locally before running the installer.  default false)");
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
            writer.WriteLine($"          [/PuFilter <filtername>] (add created package to flexapp rule with specified filter.  requires /PuConfiguration)");
            writer.WriteLine("          [/PuDescription <descr>] (description to use when adding flexapp rule.  requires /PuConfiguration)");
            // RunCommand handles the ArgFile command only by calling Arguments.Save. This text
            // also tells users that Package accepts /ArgFile plus flags that override the saved
            // ones.
            writer.WriteLine("ArgFile");
            writer.WriteLine("   Create an args.json file that contains arguments for this binary");
            writer.WriteLine("   Use a args.json file to avoid have to include the same parameters over and over in a command line");
            writer.WriteLine("   Usage: package-create ArgFile");
            writer.WriteLine("          /ArgFile <path\\package-create.args.json>");
            writer.WriteLine("          [/CryptoKey <my-aes-secret-key>] (if provided will encrypt username and password fields)");
            writer.WriteLine("          (any flag used by 'Package' command)");
            writer.WriteLine("          ...");
            writer.WriteLine("   then to USE the argfile, call the 'Package' command with /ArgFile, and any parameters missing");
            writer.WriteLine("   from the argfile, or that you wish to override from the argfile");
            writer.WriteLine("   Usage: package-create Package");
            writer.WriteLine("          /ArgFile <path\\package-create.args.json>");
            writer.WriteLine("          [/CryptoKey <my-aes-secret-key>] (if provided will encrypt username and password fields)");
            writer.WriteLine("          /Name <name>");
            writer.WriteLine("          /Installer <path\\installer.exe>");
            writer.WriteLine("          ...");
        }

        /// <summary>
        /// Returns the exit value of the chosen command. For Package this is the long returned by
        /// Create or Extend, cast to int on return. Help, ArgFile and Test leave it at 0, so they
        /// can signal failure only by throwing.
        /// </summary>
        public static int RunCommand(Arguments arguments)
        {
            long result = 0;
            // Help and ArgFile only print text or write a file, so they are exempt from this
            // check. Package, Test and a missing command all fail it when not elevated, and -1 is
            // returned before anything else runs.
            if ((arguments.Command != Command.Help) &&
                (arguments.Command != Command.ArgFile) &&
                Identity.IsAdministrator() == false)
            {
                Log.Error("this program must be run with administrator privileges");
                return -1;
            }

            // The name becomes part of a log file name, so it passes through SanitizeFilename
            // first. Switching to a new file after setting the prefix gives each named run its own
            // log.
            if (!string.IsNullOrEmpty(arguments.Name))
            {
                Log.LogPrefix = PathUtil.SanitizeFilename(arguments.Name) + "-";
                Log.SwitchToNewLogFile();
            }

            switch (arguments.Command)
            {
                case Command.Help:
                    PrintHelp(Log.ConsoleWriter);
                    break;

                case Command.Package:
                    {
                        // A missing type falls back to VHD, and VHD and VHDV2 share one branch.
                        // Any other type value is rejected with an ArgumentException.
                        PackageType type = arguments.Type ?? PackageType.VHD;
                        switch (type)
                        {
                            case PackageType.VHD:
                            case PackageType.VHDV2:
                                {
                                    PackageXml packageXml;
                                    // The choice rests only on the path's extension, compared
                                    // case-insensitively. For example, "D:\pkgs\App.VHDX" ends in
                                    // .vhdx and goes to Extend, while a folder such as "D:\pkgs"
                                    // goes to Create. A null or empty path throws before either
                                    // one is called.
                                    if (string.IsNullOrEmpty(arguments.Path))
                                    {
                                        throw new Exception("Path cannot be empty");
                                    }
                                    else if (arguments.Path.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase) ||
                                             arguments.Path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        result = PackageExtend.Extend(arguments, out packageXml);
                                    }
                                    else
                                    {
                                        result = PackageCreate.Create(arguments, out packageXml);
                                    }
                                    // Either call may leave packageXml null. When it is set, it is
                                    // serialized once and sent both to the debug log and to
                                    // standard output, so a caller reading stdout receives the
                                    // package description.
                                    if (packageXml != null)
                                    {
                                        string xml = PackageXmlSerializer.SaveToString(packageXml);
                                        Log.Debug(xml);
                                        Console.WriteLine(xml);
                                    }
                                }
                                break;

                            default:
                                throw new ArgumentException($"unexpected package type '{arguments.Type}'");
                        }
                    }
                    break;

                case Command.ArgFile:
                    Arguments.Save(arguments);
                    break;

                case Command.Test:
                    // NoTestCleanup is nullable and is treated as false when absent, so the test
                    // folder is deleted by default.
                    Test.Run(
                        arguments.TestFolder,
                        arguments.PuAddress,
                        arguments.PuUsername,
                        arguments.PuPassword,
                        arguments.NoTestCleanup ?? false);
                    break;

                default:
                    // A null command also lands here, because no case matches it, but only after
                    // it has passed the administrator check above.
                    throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
            }
            return (int)result;
        }
    }
}
