/*
 * Holds the options that every invocation is first parsed into: the command and subcommand words,
 * the help flag, and the log path and level.
 */
using fpa_model;
using lw.arg_parser;
using lw.log;
using System.Text.Json.Serialization;

namespace agent_client
{
    internal class CommandArgs
    {
        /// <summary>
        /// This is the fallback for the Create Package, Get Job and Get Status handlers when
        /// neither the command line nor an arguments file gives an address.
        /// </summary>
        public const string DefaultAgentAddress = "https://localhost:9074";

        public CommandArgs()
        {
            Command = agent_client.Command.Help;
        }
        [ArgCommand]public Command? Command { get; set; }
        [ArgCommand]public Subcommand? SubCommand { get; set; }


        [JsonIgnore, Arg("?", "h")] public bool? Help { get; set; }

        public virtual string? LogPath { get; set; }
        public virtual LogLevel? LogLevel { get; set; }
    }
}
