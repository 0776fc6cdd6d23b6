/*
 * Enumerates the top-level commands and the bit-flag subcommands that CommandArgs carries.
 */
using System;

namespace system_restore;

public enum Command
{
    Help,
    Add,
    Remove,
    List,
    Get,
    Enable,
    Disable,
    Restore,
    Set,
    Restart
}

[Flags]
public enum Subcommand
{
    RestorePoint = 1 << 0,
    Frequency = 1 << 1,
    LastStatus = 1 << 2,
    DisableSr = 1 << 3
}
