namespace system_restore;

/// <summary>
/// The status of the last restore, as GetLastRestoreStatus reports it.
/// </summary>
public enum RestoreStatus
{
    Failed = 0,
    Successful = 1,
    Interrupted = 2
}
