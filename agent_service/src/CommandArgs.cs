/*
 * Plain option classes for the command line: CommandArgs holds the command and subcommand plus
 * options shared by every command, and each other class holds the options of one command. Nearly
 * every property is nullable, so an option that is not set stays null, which matches the
 * null-keeps-stored rule of AgentService.Update.
 */
using lw.arg_parser;
using System.Text.Json.Serialization;
using agent_service;
using agent_service.Internal;

using LogLevel = lw.log.LogLevel;
using lw.system.reflection;
using primary_client;

namespace agent_service {
    public class CommandArgs {

        /// <summary>
        /// Command starts as Run, so an instance whose Command is never set holds Run.
        /// </summary>
        public CommandArgs() { this.Command = agent_service.Command.Run; } // default

        [ArgCommand] public Command? Command { get; set; }
        [ArgCommand] public Subcommand? SubCommand { get; set; }

        /// <summary>
        /// Excluded from System.Text.Json serialization, so the help flag never appears in
        /// serialized arguments.
        /// </summary>
        [JsonIgnore]
        [Arg("?", "h")]
        public bool? Help { get; set; }


        public virtual string LogPath { get; set; }

        public virtual LogLevel? LogLevel { get; set; }
    }


    public class RunArgs {

        public bool? Mock { get; set; }
        public int? Port { get; set; }

        public bool? EnableSwagger { get; set; }

        public string AgentUsername { get; set; }
        [PrintMask] public string AgentPassword { get; set; }

        public int? ReleaseResourceDelayMs { get; set; }
        public string CertificateFile { get; set; }
        [PrintMask, Arg("CertPassword")] public string CertificatePassword { get; set; }
    }


    /// <summary>
    /// Each property lines up with a parameter of AgentService.Install; NoAuth, SkipOptimizations
    /// and SkipRuntimes are nullable, and Install treats anything but true as false.
    /// </summary>
    public class InstallArgs {

        public string ServiceUsername { get; set; }
        [PrintMask] public string ServicePassword { get; set; }

        public LogLevel? ServiceLogLevel { get; set; }
        public string ServiceLogPath { get; set; }

        public int? Port { get; set; }

        public string AgentUsername { get; set; }
        [PrintMask] public string AgentPassword { get; set; }

        public bool? NoAuth { get; set; }

        public int? ReleaseResourceDelayMs { get; set; }
        public string CertificateFile { get; set; }
        [PrintMask, Arg("CertPassword")] public string CertificatePassword { get; set; }

        public string PrimaryAddress { get; set; }
        public string PrimaryUsername { get; set; }
        [PrintMask] public string PrimaryPassword { get; set; }

        public bool? SkipOptimizations { get; set; }

        public bool? SkipRuntimes { get; set; }

        public string Fa1LicenseFile { get; set; }
    }


    public class UpdateArgs {

        public LogLevel? ServiceLogLevel { get; set; }
        public string ServiceLogPath { get; set; }

        public int? Port { get; set; }

        public bool? EnableSwagger { get; set; }

        public string AgentUsername { get; set; }
        [PrintMask] public string AgentPassword { get; set; }

        public int? ReleaseResourceDelayMs { get; set; }
        public string CertificateFile { get; set; }
        [PrintMask, Arg("CertPassword")] public string CertificatePassword { get; set; }
    }


    public class UninstallArgs {

        public string PrimaryAddress { get; set; }
        public string PrimaryUsername { get; set; }
        [PrintMask] public string PrimaryPassword { get; set; }
    }


    /// <summary>
    /// Carries no options, like StopArgs and ResetArgs below; the command alone selects the action.
    /// </summary>
    public class StartArgs {
    }


    public class StopArgs {
    }


    public class ResetArgs {
    }
}
