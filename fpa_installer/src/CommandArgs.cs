/*
 * Global options read from every command line: the command and sub-command, the help flag, and the
 * log path and log level.
 */
using System.Text.Json.Serialization;
using lw.arg_parser;
using lw.log;

namespace fpa_installer {
    class CommandArgs {
        /// <summary>
        /// Command starts as Help.
        /// </summary>
        public CommandArgs()=> Command = fpa_installer.Command.Help;

        [ArgCommand]
        public Command? Command { get; set; }

        [ArgCommand]
        public Subcommand? SubCommand { get; set; }

        [JsonIgnore]
        [Arg("?", "h")]
        public bool? Help { get; set; }

        public virtual string? LogPath { get; set; }

        public virtual LogLevel? LogLevel { get; set; }
    }
}
