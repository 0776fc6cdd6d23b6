/*
 * Entry point for the primary service executable: it loads app settings, parses the command line
 * into one command and hands the chosen function to the shared console app runner. Main loads
 * AppSettings before anything else because the log delegates and every command read it. Run builds
 * an ASP.NET Core host served by Kestrel over HTTPS and blocks on it, creating a self-signed
 * certificate when none is usable. Install, Uninstall, Start, Stop, Update and Reset resolve their
 * arguments against the loaded settings and delegate to PrimaryService.
 */
using lw.arg_parser;
using lw.log;
using lw.log.microsoft;
using lw.system.console_app;
using lw.system.reflection;
using lw.system.security.cryptography;
using lw.system.security.principal;
using lw.system.service_process;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using primary_service.Configuration;
using primary_service.Internal;
using primary_service.Sample;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using LogLevel = lw.log.LogLevel;

namespace primary_service;

public class Program
{
    /// <summary>
    /// Fallbacks used when neither the command line nor the loaded settings supply a value; Reset
    /// writes all nine back to the settings file.
    /// </summary>
    internal const int DefaultPort = 9075;
    internal const string DefaultLogPath = "%temp%\\fpa";
    internal const LogLevel DefaultLogLevel = LogLevel.Info;
    internal const bool DefaultEnableSwagger = false;
    internal const int DefaultReleaseResourceDelayMs = 20000;
    internal const int DefaultCreatePackagesPollResourceIntervalMs = 5000;
    internal const int DefaultCreatePackagesPollActionStatusIntervalMs = 5000;
    internal const int DefaultCreatePackagesMaxIdleTimeMs = 2 * 60 * 60 * 1000; // 2 hours
    internal const int DefaultCreatePackagesMaxJobTimeMs = 60 * 60 * 1000; // 1 hours

    /// <summary>
    /// Set only by Run from the /Mock flag, false when the flag is absent.
    /// </summary>
    internal static bool Mock { get; private set; }

    internal static IHost? MyHost { get; set; }

    /// <summary>
    /// Loaded at the start of Main and passed by Parse into the commands, so Run's resolved values
    /// are written back into this same object.
    /// </summary>
    internal static AppSettings? AppSettings { get; set; }

    /// <summary>
    /// The delegates tell the runner when to show help (the Help command or a /Help flag) and which
    /// log level and path to use. Each prefers the command line over the loaded settings,
    /// converting the settings level with ConvertToLwl.
    /// </summary>
    public static int Main(string[] args)
    {
        AppSettings = AppSettingsReader.Load();
        return lw.system.console_app.Program.Main<CommandArgs, Program>(
            args,
            (CommandArgs a) => a.Command == Command.Help || a.Help == true,
            (CommandArgs a) => a.LogLevel ?? LogLevelTranslator.ConvertToLwl(AppSettings!.LogLevel),
            (CommandArgs a) => a.LogPath ?? AppSettings!.LogPath,
            Parse
        );
    }

    /// <summary>
    /// Writes usage text for every command to the given writer; Parse passes the console writer.
    /// </summary>
    private static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine("Usage    : primary-service [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
        writer.WriteLine("Descr    : a service that controls multiple agent-service instances");
        writer.WriteLine("Note     : this program must be run with administrator privileges");
        writer.WriteLine("Commands :");

        writer.WriteLine("(none) or Run");
        writer.WriteLine($"   starts a web service on https://localhost:{DefaultPort}");
        writer.WriteLine("   Usage: primary-service");
        writer.WriteLine("          [/Mock] (in this mode it will not do any actual work)");
        writer.WriteLine("          /PrimaryUsername <user> /PrimaryPassword <pass>");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/EnableSwagger]");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertPassword <pass>] (enables HTTPS)");

        writer.WriteLine("Install");
        writer.WriteLine("   Installs this program as a windows service");
        writer.WriteLine("   Usage: primary-service Install");
        writer.WriteLine("          /PrimaryUsername <user> /PrimaryPassword <pass> (authentication info)");
        writer.WriteLine("          [/ServiceUsername <domain\\user>] [/ServicePassword <pass>]");
        writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertPassword <pass>] (enables HTTPS)");

        writer.WriteLine("Uninstall");
        writer.WriteLine("   Uninstalls this program from windows services");
        writer.WriteLine("   Usage: primary-service Uninstall");

        writer.WriteLine("Start");
        writer.WriteLine("   Starts this program once it has been installed as a windows service");
        writer.WriteLine("   Usage: primary-service Start");

        writer.WriteLine("Stop");
        writer.WriteLine("   Stops this program once it has been installed as a windows service");
        writer.WriteLine("   Usage: primary-service Stop");

        writer.WriteLine("Update");
        writer.WriteLine("   Updates this programs configuration");
        writer.WriteLine("   Usage: primary-service Update");
        writer.WriteLine("          [/PrimaryUsername <user>] [/PrimaryPassword <pass>]");
        writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/EnableSwagger]");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertPassword <pass>] (enables HTTPS)");

        writer.WriteLine("Reset");
        writer.WriteLine("   Resets this programs configuration to default");
        writer.WriteLine("   Usage: primary-service Reset");

        writer.WriteLine("Help");
        writer.WriteLine("   Display help");
        writer.WriteLine("   Usage: primary-service Help");
    }

    private static void Parse(
        string[] args,
        out CommandArgs commandArgs,
        out object functionArgs,
        out Func<int> function)
    {
        commandArgs = lw.arg_parser.Args.Parse<CommandArgs>(args);

        // Help is handled before the administrator check, so usage can be read from an unelevated
        // prompt.
        if (commandArgs.Command == Command.Help)
        {
            functionArgs = commandArgs;
            function = () =>
                {
                    PrintHelp(lw.log.Log.ConsoleWriter);
                    return 0;
                };
            return;
        }

        // Every other command needs elevation; instead of throwing, a function is returned that
        // logs the error and yields -1.
        if (!Identity.IsAdministrator())
        {
            functionArgs = commandArgs;
            function = () =>
                {
                    Log.Error("this program must be run with administrator privileges");
                    return -1;
                };
            return;
        }

        // Each branch parses the whole argument array again into that command's own args type, and
        // a lambda captures it, so nothing runs until the runner calls function. A non-null
        // subcommand, or a command with no branch, throws below.
        if (commandArgs.SubCommand == null && commandArgs.Command == Command.Run)
        {
            var funcArgs = lw.arg_parser.Args.Parse<RunArgs>(args);
            functionArgs = funcArgs;
            function = () => Run(funcArgs, AppSettings!, args);
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Install)
        {
            var funcArgs = lw.arg_parser.Args.Parse<InstallArgs>(args);
            functionArgs = funcArgs;
            function = () => Install(funcArgs, AppSettings!);
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Uninstall)
        {
            var funcArgs = lw.arg_parser.Args.Parse<UninstallArgs>(args);
            functionArgs = funcArgs;
            function = () => Uninstall(AppSettings!);
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Start)
        {
            var funcArgs = lw.arg_parser.Args.Parse<StartArgs>(args);
            functionArgs = funcArgs;
            function = Start;
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Stop)
        {
            var funcArgs = lw.arg_parser.Args.Parse<StopArgs>(args);
            functionArgs = funcArgs;
            function = () => Stop();
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Update)
        {
            var funcArgs = lw.arg_parser.Args.Parse<UpdateArgs>(args);
            functionArgs = funcArgs;
            function = () => Update(funcArgs, AppSettings!);
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Reset)
        {
            var funcArgs = lw.arg_parser.Args.Parse<ResetArgs>(args);
            functionArgs = funcArgs;
            function = () => Reset(funcArgs, AppSettings!);
        }
        else
        {
            throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
        }
    }

    private static int Run(
        RunArgs arguments,
        AppSettings appSettings,
        string[] rawArgs)
    {
        // Each value takes the command line, then the loaded AppSettings, then the default. Parse
        // passes AppSettings itself as appSettings, so the middle term reads the value already in
        // this object. For example, with no /Port and no stored port the result is 9075.
        Mock = arguments.Mock ?? false;
        appSettings.Port = arguments.Port ?? AppSettings?.Port ?? DefaultPort;
        appSettings.EnableSwagger = arguments.EnableSwagger ?? AppSettings?.EnableSwagger ?? false;
        appSettings.AuthUsername = arguments.PrimaryUsername ?? AppSettings?.AuthUsername;
        appSettings.AuthPassword = arguments.PrimaryPassword ?? AppSettings?.AuthPassword;    
        appSettings.ReleaseResourceDelayMs = arguments.ReleaseResourceDelayMs ?? AppSettings?.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs;
        appSettings.CertificateFile = arguments.CertificateFile ?? AppSettings?.CertificateFile;
        appSettings.CertificatePassword = arguments.CertificatePassword ?? AppSettings?.CertificatePassword;
        // Must follow the two certificate lines above, so an explicit /CertificateFile or stored
        // path is checked before any generated certificate replaces it.
        appSettings.CertificateFile = CreateSelfSignedCertIfNeeded(appSettings);

        // Logs the resolved settings, then builds the host with the resolved port and certificate;
        // MyHost.Run blocks until the host shuts down, and only then is 0 returned.
        Printer.Print(appSettings, Log.DebugWriter, null);
        MyHost = CreateHostBuilder(rawArgs, appSettings.Port!.Value, appSettings.CertificateFile, appSettings.CertificatePassword).Build();
        MyHost.Run();

        return 0;
    }

    private static int Install(
        InstallArgs arguments,
        AppSettings appSettings)
    {
        // Port and release delay are resolved with the same precedence as Run, so
        // PrimaryService.Install always receives numbers. Log level, log path and credentials pass
        // through as given, so a null leaves the stored value in place.
        PrimaryService.Install(
            arguments.ServiceUsername,
            arguments.ServicePassword,
            arguments.ServiceLogLevel,
            arguments.ServiceLogPath,
            arguments.Port ?? appSettings.Port ?? DefaultPort,
            arguments.PrimaryUsername,
            arguments.PrimaryPassword,
            arguments.NoAuth,
            arguments.ReleaseResourceDelayMs ?? appSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs,
            arguments.CertificateFile ?? appSettings.CertificateFile,
            arguments.CertificatePassword ?? appSettings.CertificatePassword
            );

        return 0;
    }

    private static int Uninstall(AppSettings appSettings)
    {
        const int sleepTimeInMs = 250;
        const int timeoutInMs = 1000 * 60;
        // Passes a 250 ms sleep and a one-minute timeout to the service removal, and closes the
        // firewall rule on the configured port, or 9075 when none is stored.
        PrimaryService.Uninstall(sleepTimeInMs, timeoutInMs, appSettings.Port ?? DefaultPort);

        return 0;
    }

    private static int Start()
    {
        PrimaryService.Start();
        return 0;
    }

    private static int Stop()
    {
        PrimaryService.Stop();
        return 0;
    }

    private static int Update(
        UpdateArgs arguments,
        AppSettings appSettings)
    {
        // Port, EnableSwagger, release delay and certificate are always filled, from the settings
        // when not given, so they are saved again with their current values. EnableSwagger becomes
        // false when neither source sets it. Log level, log path and credentials stay null when
        // omitted, which keeps their stored values.
        PrimaryService.Update(
            arguments.Port ?? appSettings.Port ?? DefaultPort,
            arguments.EnableSwagger ?? appSettings.EnableSwagger ?? false,
            arguments.ServiceLogLevel,
            arguments.ServiceLogPath,
            arguments.PrimaryUsername,
            arguments.PrimaryPassword,
            arguments.ReleaseResourceDelayMs ?? appSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs,
            arguments.CertificateFile ?? appSettings.CertificateFile,
            arguments.CertificatePassword ?? appSettings.CertificatePassword);

        return 0;
    }

    private static int Reset(
        ResetArgs arguments,
        AppSettings appSettings)
    {
        // Writes the compile-time defaults regardless of what the settings hold now.
        PrimaryService.Reset(
            DefaultPort,
            DefaultEnableSwagger,
            DefaultLogLevel,
            DefaultLogPath,
            DefaultReleaseResourceDelayMs,
            DefaultCreatePackagesPollResourceIntervalMs,
            DefaultCreatePackagesPollActionStatusIntervalMs,
            DefaultCreatePackagesMaxIdleTimeMs,
            DefaultCreatePackagesMaxJobTimeMs
            );

        return 0;
    }

    /// <summary>
    /// Returns the certificate path the host will use. A new self-signed certificate is made when
    /// no path is set, or when the set path is the default file beside the executable and that file
    /// is missing. A custom path that is missing is returned unchanged. For example, with no path
    /// the default file is created with a fresh GUID password and both are saved, so the next Run
    /// finds that file at the stored path and reuses it.
    /// </summary>
    private static string? CreateSelfSignedCertIfNeeded(AppSettings appSettings)
    {
        var certFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "primary-service.cert.pfx");
        if (string.IsNullOrEmpty(appSettings.CertificateFile) || (!File.Exists(appSettings.CertificateFile) && appSettings.CertificateFile == certFile))
        {
            Log.Debug("no cert pfx provided, creating self signed cert");
            appSettings.CertificateFile = certFile;
            appSettings.CertificatePassword = Guid.NewGuid().ToString();

            // Reached when no path was set but an earlier default file exists; it is deleted
            // before a new one is written under the new password.
            if (File.Exists(appSettings.CertificateFile))
            {
                File.Delete(appSettings.CertificateFile);
            }

            _ = Certificate.CreateSelfSigned(appSettings.CertificateFile!, null, appSettings.CertificatePassword);

            // Persists the generated path and password so later runs and installs read the same
            // certificate.
            PrimaryService.Update(
                appSettings.CertificateFile,
                appSettings.CertificatePassword
            );
        }

        return appSettings.CertificateFile;
    }

    private static IHostBuilder CreateHostBuilder(string[] args, int port, string? certificateFile, string? certificatePassword) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureAppConfiguration((_, builder) =>
                {
                    // Adds an optional JSON file named after the assembly and reloads it when it
                    // changes; a missing file is not an error.
                    var appSettingsFile = $"{typeof(Program).Assembly.GetName().Name!}.appsettings.json";
                    builder.AddJsonFile(appSettingsFile, optional: true, reloadOnChange: true);
                }
            )
            .ConfigureLogging(logging =>
                {
                    // Default providers are removed, so host and framework logging go only through
                    // the lw log provider.
                    logging.ClearProviders();
                    logging.AddLog();
                }
            )
            .ConfigureServices((_, services) =>
                {
                    services.AddHostedService<LifetimeEventsHostedServiceSample>();
                }
            )
            .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder
                        .UseUrls()
                        .UseKestrel(options =>
                            {
                                // Kestrel listens on the IPv6 loopback and on every IPv4 address
                                // at the same port, both over HTTPS with the same certificate.
                                // certificateFile is non-null here because Run always sets it
                                // through CreateSelfSignedCertIfNeeded.
                                options.Listen(IPAddress.IPv6Loopback, port, listenOptions =>
                                    {
                                        listenOptions.UseHttps(certificateFile!, certificatePassword);
                                    });
                                options.Listen(IPAddress.Any, port, listenOptions =>
                                    {
                                        var cert = new X509Certificate2(certificateFile!, certificatePassword);
                                        listenOptions.UseHttps(cert);
                                    });
                            }
                        );
                }
            );
}
