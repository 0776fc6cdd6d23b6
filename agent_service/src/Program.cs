/*
 * Loads the stored settings, then hands the command line to the shared console host, which calls
 * Parse to pick a command and runs the function Parse returns. Parse handles Help first, then
 * refuses non-administrators, then parses each command's own argument type and binds it to Run,
 * Install or an AgentService call. Run merges the command line, the stored settings and the
 * defaults into the static AppSettings, makes sure a certificate exists, and builds and runs a web
 * host that serves HTTPS on one port. The controllers read Mock and AppSettings while that host
 * runs, so both must be set before the host is built.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using agent_service.Configuration;
using lw.arg_parser;
using lw.log;
using lw.log.microsoft;
using lw.system.reflection;
using lw.system.security.cryptography;
using lw.system.security.principal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LogLevel = lw.log.LogLevel;

namespace agent_service {
    /// <summary>
    /// Command-line entry point, as primary-service's: runs the web host, or installs, uninstalls,
    /// starts, stops, updates or resets the service, or prints help.
    /// </summary>
    public class Program {
        /// <summary>
        /// The last fallback for the port in Run, Install and Uninstall, and the value Reset
        /// passes; the help text prints it too.
        /// </summary>
        internal const int DefaultPort = 9074;
        /// <summary>
        /// Only Reset passes this path; the log path in Main falls back to the stored settings
        /// instead.
        /// </summary>
        internal const string DefaultLogPath = "%temp%\\fpa";
        /// <summary>
        /// Only Reset passes this level; Main falls back to the stored default level instead.
        /// </summary>
        internal const LogLevel DefaultLogLevel = LogLevel.Info;
        internal const bool DefaultEnableSwagger = false;
        /// <summary>
        /// 15 seconds, the pause PackageController sleeps before marking the agent free when
        /// neither the command line nor the settings give one.
        /// </summary>
        internal const int DefaultReleaseResourceDelayMs = 15_000;

        /// <summary>
        /// Set once in Run from /Mock; the controllers then do no real work.
        /// </summary>
        internal static bool Mock { get; private set; }

        /// <summary>
        /// Assigned in Run after Build and before the blocking Run call.
        /// </summary>
        internal static IHost MyHost { get; set; }

        /// <summary>
        /// Loaded once in Main; Run then overwrites its fields with merged values, and
        /// CreateSelfSignedCertIfNeeded may replace the certificate fields.
        /// </summary>
        internal static AppSettings AppSettings { get; set; }

        public static int Main(string[] args) {
            // Settings are loaded first, as the log level and path fall back to them.
            AppSettings = RawAppSettingsSerializer.Load(null, true) ?? new AppSettings();
            // The lambdas tell the host when help mode applies and where logging goes: /LogLevel,
            // else the stored default level converted by LogLevels.FromMs, and /LogPath, else the
            // stored log path.
            return lw.system.console_app.Program.Main<CommandArgs, Program>(
                args,
                a => a.Command == Command.Help || a.Help == true,
                a => a.LogLevel ?? LogLevels.FromMs(AppSettings.Logging.LogLevel.Default),
                a => a.LogPath ?? AppSettings.Logging.LogPath,
                Parse);
        }

        private static void PrintHelp(TextWriter writer) {
            writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine("Usage    : agent-service [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
            writer.WriteLine("Descr    : a service that runs package-create jobs for agent-client and primary-service");
            writer.WriteLine("Note     : this program must be run with administrator privileges");
            writer.WriteLine("Commands :");
            writer.WriteLine("(none) or Run");
            writer.WriteLine($"   starts a web service on https://localhost:{DefaultPort}");
            writer.WriteLine("   Usage: agent-service");
            writer.WriteLine("          [/Mock] (in this mode it will not do any actual work)");
            writer.WriteLine("          /AgentUsername <user> /AgentPassword <pass>");
            writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
            writer.WriteLine("          [/EnableSwagger]");
            writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
            writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertPassword <pass>] (enables HTTPS)");
            writer.WriteLine("Install");
            writer.WriteLine("   Installs this program as a windows service");
            writer.WriteLine("   Usage: agent-service Install");
            writer.WriteLine("          /AgentUsername <user> /AgentPassword <pass> (authentication info) [/NoAuth]");
            writer.WriteLine("          [/ServiceUsername <domain\\user>] [/ServicePassword <pass>] (default fpa_services)");
            writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
            writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
            writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
            writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertPassword <pass>] (enables HTTPS)");
            writer.WriteLine("          [/PrimaryAddress <https://server:9075> /PrimaryUsername <user> /PrimaryPassword <pass>] (registers with the primary)");
            writer.WriteLine("          [/SkipOptimizations] [/SkipRuntimes] [/Fa1LicenseFile <path\\flexapp_one.lic>]");
            writer.WriteLine("Uninstall");
            writer.WriteLine("   Uninstalls this program from windows services");
            writer.WriteLine("   Usage: agent-service Uninstall");
            writer.WriteLine("          [/PrimaryAddress <https://server:9075> /PrimaryUsername <user> /PrimaryPassword <pass>] (unregisters from the primary)");
            writer.WriteLine("Start");
            writer.WriteLine("   Starts this program once it has been installed as a windows service");
            writer.WriteLine("   Usage: agent-service Start");
            writer.WriteLine("Stop");
            writer.WriteLine("   Stops this program once it has been installed as a windows service");
            writer.WriteLine("   Usage: agent-service Stop");
            writer.WriteLine("Update");
            writer.WriteLine("   Updates this programs configuration");
            writer.WriteLine("   Usage: agent-service Update");
            writer.WriteLine("          [/AgentUsername <user>] [/AgentPassword <pass>]");
            writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
            writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
            writer.WriteLine("          [/EnableSwagger]");
            writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
            writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertPassword <pass>] (enables HTTPS)");
            writer.WriteLine("Reset");
            writer.WriteLine("   Resets this programs configuration to default");
            writer.WriteLine("   Usage: agent-service Reset");
            writer.WriteLine("Help");
            writer.WriteLine("   Display help");
            writer.WriteLine("   Usage: agent-service Help");
        }

        private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs, out Func<int> function) {
            // This first pass only finds the command; each case below parses the same raw args
            // again into the argument type of its command.
            commandArgs = Args.Parse<CommandArgs>(args);

            // Help needs no elevation, since it only prints text.
            if (commandArgs.Command == Command.Help) {
                functionArgs = commandArgs;
                function = () => {
                    PrintHelp(Log.ConsoleWriter);
                    return 0;
                };
                return;
            }

            // Every command but Help acts on services, the firewall or local users.
            if (!Identity.IsAdministrator()) {
                // A non-administrator gets a function that logs and returns -1, rather than an
                // exception.
                functionArgs = commandArgs;
                function = () => {
                    Log.Error("this program must be run with administrator privileges");
                    return -1;
                };
                return;
            }

            // No command of this program takes a subcommand, so any subcommand is rejected before
            // the switch.
            if (commandArgs.SubCommand != null) {
                throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
            }
            switch (commandArgs.Command) {
                case Command.Run: {
                        var funcArgs = Args.Parse<RunArgs>(args);
                        functionArgs = funcArgs;
                        // Run also gets the raw args, because Host.CreateDefaultBuilder takes
                        // them.
                        function = () => Run(funcArgs, args);
                        return;
                    }
                case Command.Install: {
                        var funcArgs = Args.Parse<InstallArgs>(args);
                        functionArgs = funcArgs;
                        function = () => Install(funcArgs);
                        return;
                    }
                case Command.Uninstall: {
                        var funcArgs = Args.Parse<UninstallArgs>(args);
                        functionArgs = funcArgs;
                        // The port comes from the stored settings, so the rule Install opened is closed.
                        function = () => {
                            AgentService.Uninstall(250, 60_000, AppSettings.Port ?? DefaultPort, funcArgs.PrimaryAddress, funcArgs.PrimaryUsername, funcArgs.PrimaryPassword);
                            return 0;
                        };
                        return;
                    }
                case Command.Update: {
                        var funcArgs = Args.Parse<UpdateArgs>(args);
                        functionArgs = funcArgs;
                        function = () => {
                            // Unlike Install, no fallback to the stored settings or defaults is
                            // applied here; the parsed values go straight through.
                            AgentService.Update(funcArgs.Port, funcArgs.EnableSwagger, funcArgs.ServiceLogLevel, funcArgs.ServiceLogPath, funcArgs.AgentUsername,
                                funcArgs.AgentPassword, funcArgs.ReleaseResourceDelayMs, funcArgs.CertificateFile, funcArgs.CertificatePassword);
                            return 0;
                        };
                        return;
                    }
                case Command.Reset:
                    functionArgs = Args.Parse<ResetArgs>(args);
                    function = () => {
                        // Reset passes the Default constants, not the stored settings.
                        AgentService.Reset(DefaultPort, DefaultEnableSwagger, DefaultLogLevel, DefaultLogPath, DefaultReleaseResourceDelayMs);
                        return 0;
                    };
                    return;
                case Command.Start:
                    functionArgs = Args.Parse<StartArgs>(args);
                    function = () => {
                        AgentService.Start();
                        return 0;
                    };
                    return;
                case Command.Stop:
                    functionArgs = Args.Parse<StopArgs>(args);
                    function = () => {
                        AgentService.Stop();
                        return 0;
                    };
                    return;
                // Any command value without a case above is rejected here.
                default:
                    throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
            }
        }

        private static int Run(RunArgs arguments, string[] rawArgs) {
            // Without /Mock the service does real work.
            Mock = arguments.Mock ?? false;
            // The command line wins over the stored settings, which win over the defaults.
            AppSettings.Port = arguments.Port ?? AppSettings.Port ?? DefaultPort;
            AppSettings.EnableSwagger = arguments.EnableSwagger ?? AppSettings.EnableSwagger ?? DefaultEnableSwagger;
            // Username and password have no default, so they stay null when neither the command
            // line nor the settings give one.
            AppSettings.AuthUsername = arguments.AgentUsername ?? AppSettings.AuthUsername;
            AppSettings.AuthPassword = arguments.AgentPassword ?? AppSettings.AuthPassword;
            AppSettings.ReleaseResourceDelayMs = arguments.ReleaseResourceDelayMs ?? AppSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs;
            AppSettings.CertificateFile = arguments.CertificateFile ?? AppSettings.CertificateFile;
            AppSettings.CertificatePassword = arguments.CertificatePassword ?? AppSettings.CertificatePassword;
            // Runs after the certificate fields are merged, so a file from the command line or the
            // settings is kept, and only an unset or missing default one is replaced.
            AppSettings.CertificateFile = CreateSelfSignedCertIfNeeded(AppSettings);

            // Logs the merged settings at debug level before the host is built.
            Printer.Print(AppSettings, Log.DebugWriter, nameof(AppSettings));
            // Port.Value cannot be null here, because the merge in Run ends in DefaultPort.
            MyHost = CreateHostBuilder(rawArgs, AppSettings.Port.Value, AppSettings.CertificateFile, AppSettings.CertificatePassword).Build();
            // Run blocks until the host shuts down, so 0 is returned only after that.
            MyHost.Run();
            return 0;
        }

        private static int Install(InstallArgs arguments) {
            // Port, release delay and certificate use the same precedence as Run, but no
            // self-signed certificate is made here; the service and primary arguments pass through
            // unchanged.
            AgentService.Install(
                arguments.ServiceUsername,
                arguments.ServicePassword,
                arguments.ServiceLogLevel,
                arguments.ServiceLogPath,
                arguments.Port ?? AppSettings.Port ?? DefaultPort,
                arguments.AgentUsername,
                arguments.AgentPassword,
                arguments.NoAuth,
                arguments.ReleaseResourceDelayMs ?? AppSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs,
                arguments.CertificateFile ?? AppSettings.CertificateFile,
                arguments.CertificatePassword ?? AppSettings.CertificatePassword,
                arguments.PrimaryAddress,
                arguments.PrimaryUsername,
                arguments.PrimaryPassword,
                arguments.SkipOptimizations,
                arguments.SkipRuntimes,
                arguments.Fa1LicenseFile);
            return 0;
        }

        /// <summary>
        /// The certificate to serve: a new self-signed one, recorded in the settings, when none is
        /// configured or the default one is missing.
        /// </summary>
        private static string CreateSelfSignedCertIfNeeded(AppSettings appSettings) {
            // The one path this method creates and replaces, in the program's own folder.
            var certFile = Path.Combine(AppContext.BaseDirectory, "agent-service.cert.pfx");
            // Example: an empty setting creates a certificate, and so does a setting equal to
            // certFile when that file is gone; any other path is returned unchanged, even if it
            // does not exist.
            if (string.IsNullOrEmpty(appSettings.CertificateFile) || (!File.Exists(appSettings.CertificateFile) && appSettings.CertificateFile == certFile)) {
                Log.Debug("no cert pfx provided, creating self signed cert");
                appSettings.CertificateFile = certFile;
                // Each new certificate gets a new random password.
                appSettings.CertificatePassword = Guid.NewGuid().ToString();
                // An existing default file is replaced as well, because the new password would not
                // open it.
                if (File.Exists(certFile)) {
                    File.Delete(certFile);
                }
                _ = Certificate.CreateSelfSigned(certFile, null, appSettings.CertificatePassword);
                // Stores the new path and password, so the next run finds the file at certFile and
                // skips this branch instead of making another certificate.
                AgentService.Update(appSettings.CertificateFile, appSettings.CertificatePassword);
            }
            return appSettings.CertificateFile;
        }

        /// <summary>
        /// Runs under the Windows service lifetime and adds an optional JSON file, named after the
        /// assembly and reloaded on change, to the configuration.
        /// </summary>
        private static IHostBuilder CreateHostBuilder(string[] args, int port, string certificateFile, string certificatePassword) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureAppConfiguration((_, builder) =>
                    builder.AddJsonFile($"{typeof(Program).Assembly.GetName().Name}.appsettings.json", optional: true, reloadOnChange: true))
                .ConfigureLogging(logging => {
                    // The default providers are removed, so host logging goes only through the
                    // provider that AddLog adds.
                    logging.ClearProviders();
                    logging.AddLog();
                })
                .ConfigureWebHostDefaults(webBuilder => {
                    webBuilder.UseStartup<Startup>();
                    // The endpoints come from the Listen calls below, not from configured URLs.
                    webBuilder.UseUrls().UseKestrel(options => {
                        // The certificate is loaded when Kestrel's options are configured, with
                        // the password merged in Run.
                        var certificate = X509CertificateLoader.LoadPkcs12FromFile(certificateFile, certificatePassword);
                        // Two HTTPS listeners share the port: the IPv6 loopback and every IPv4
                        // address; there is no plain HTTP endpoint.
                        options.Listen(IPAddress.IPv6Loopback, port, listenOptions => listenOptions.UseHttps(certificate));
                        options.Listen(IPAddress.Any, port, listenOptions => listenOptions.UseHttps(certificate));
                    });
                });
    }
}
