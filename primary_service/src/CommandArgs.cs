/*
 * Declares the primary service's command-line model: the command words, the base arguments every
 * command shares, and one options class per command. CommandArgs holds the parsed command, an
 * empty second word, help, and log settings, while the per-command classes carry nullable options
 * where null means not given. Because Subcommand has no members, SubCommand can only stay null.
 */
using System.Text.Json.Serialization;
using lw.arg_parser;
using lw.system.reflection;
using LogLevel = lw.log.LogLevel;

namespace primary_service;

public enum Command
{
    Run,
    Install,
    Uninstall,
    Start,
    Stop,
    Update,
    Reset,
    Help
}

/// <summary>
/// No command takes a second word.
/// </summary>
public enum Subcommand
{
}

public class CommandArgs
{
    /// <summary>
    /// Command starts as Run, so it stays Run when the parser sets no command word.
    /// </summary>
    public CommandArgs() => Command = primary_service.Command.Run;

    [ArgCommand] public Command? Command { get; set; }
    [ArgCommand] public Subcommand? SubCommand { get; set; }

    /// <summary>
    /// JsonIgnore keeps Help out of any JSON made from these arguments.
    /// </summary>
    [JsonIgnore]
    [Arg("?", "h")]
    public bool? Help { get; set; }

    /// <summary>
    /// Virtual, so a derived class can override how the log path and level are read.
    /// </summary>
    public virtual string? LogPath { get; set; }
    public virtual LogLevel? LogLevel { get; set; }
}

/// <summary>
/// Options for running in the foreground; unset values fall back to the stored settings.
/// </summary>
public class RunArgs
{
    public bool? Mock { get; set; }
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public string? CertificateFile { get; set; }
    [PrintMask, Arg("CertPassword")] public string? CertificatePassword { get; set; }
}

/// <summary>
/// Auth credentials are required unless NoAuth is true.
/// </summary>
public class InstallArgs
{
    public string? ServiceUsername { get; set; }
    [PrintMask] public string? ServicePassword { get; set; }
    public LogLevel? ServiceLogLevel { get; set; }
    public string? ServiceLogPath { get; set; }
    public int? Port { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public bool? NoAuth { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public string? CertificateFile { get; set; }
    [PrintMask, Arg("CertPassword")] public string? CertificatePassword { get; set; }
}

/// <summary>
/// The same options as RunArgs without Mock, plus the service's log level and path; unlike
/// InstallArgs there is no service account or NoAuth.
/// </summary>
public class UpdateArgs
{
    public LogLevel? ServiceLogLevel { get; set; }
    public string? ServiceLogPath { get; set; }
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public string? PrimaryUsername { get; set; }
    [PrintMask] public string? PrimaryPassword { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public string? CertificateFile { get; set; }
    [PrintMask, Arg("CertPassword")] public string? CertificatePassword { get; set; }
}

/// <summary>
/// Uninstall, Start, Stop and Reset take no options beyond those in CommandArgs.
/// </summary>
public class UninstallArgs
{
}

public class StartArgs
{
}

public class StopArgs
{
}

public class ResetArgs
{
}
