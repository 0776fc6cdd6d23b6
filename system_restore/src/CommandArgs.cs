/*
 * Argument models for each command: CommandArgs holds the command, subcommand, help switch and
 * logging options, and each derived class adds the inputs its operation takes. Every option is
 * nullable, so "not given" stays distinct from 0 or false, and Command starts out as Help.
 */
using System.Text.Json.Serialization;
using lw.arg_parser;
using lw.log;

namespace system_restore;

public class CommandArgs
{
    public CommandArgs()
    {
        // The namespace prefix is needed because inside this class Command names the nullable
        // property, not the enum, so a bare Command.Help would not resolve to the enum value.
        Command = system_restore.Command.Help;
    }

    [ArgCommand]
    public Command? Command { get; set; }

    [ArgCommand]
    public Subcommand? SubCommand { get; set; }

    /// <summary>
    /// JsonIgnore leaves Help out when System.Text.Json serializes or deserializes these objects.
    /// </summary>
    [JsonIgnore]
    [Arg("?", "h")]
    public bool? Help { get; set; }

    /// <summary>
    /// Virtual, so a derived args class can override the logging options.
    /// </summary>
    public virtual string? LogPath { get; set; }
    public virtual LogLevel? LogLevel { get; set; }
}

public class AddRestorePointArgs : CommandArgs
{
    public string? Description { get; set; }
    public RestoreType? RestoreType { get; set; }
    public EventType? EventType { get; set; }
}

internal class RemoveRestorePointArgs : CommandArgs
{
    public int? SequenceNumber { get; set; }
    public string? Description { get; set; }
}

internal class ListRestorePointArgs : CommandArgs
{
}

internal class GetRestorePointArgs : CommandArgs
{
    public int? SequenceNumber { get; set; }
    public string? Description { get; set; }
}

internal class EnableArgs : CommandArgs
{
    public string? VolumeLetter { get; set; }
    public bool? WaitTilEnabled { get; set; }
}

internal class DisableArgs : CommandArgs
{
    public string? VolumeLetter { get; set; }
}

internal class GetFrequencyArgs : CommandArgs
{
}

internal class SetFrequencyArgs : CommandArgs
{
    public int? Frequency { get; set; }
}

internal class RestoreArgs : CommandArgs
{
    public int? SequenceNumber { get; set; }
    public string? Description { get; set; }
}

internal class RestartArgs : CommandArgs
{
    /// <summary>
    /// defaults to 15
    /// </summary>
    public int? WaitSec { get; set; }
}

internal class GetLastStatusArgs : CommandArgs
{
}

internal class GetDisableSrArgs : CommandArgs
{
}

internal class SetDisableSrArgs : CommandArgs
{
    public bool? DisableSr { get; set; }
}
