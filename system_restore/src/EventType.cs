/*
 * Maps event type names to explicit integer values 100 through 110, each but the last carrying a
 * DescriptionAttribute whose text can be read by reflection. Because every value is explicit,
 * casting between int and EventType keeps the numbers shown here, and a member can be moved
 * without changing its value.
 */
using System.ComponentModel;

namespace system_restore;

/// <summary>
/// No member has the value 0, so an unassigned EventType such as a new RestorePoint's EventType
/// holds 0 and ToString prints "0" rather than a name.
/// </summary>
public enum EventType
{
    [Description("Do not use.")]
    BeginNestedSystemChange = 100,

    [Description("A restore point was requested directly by the user."
               + " This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    EndNestedSystemChange = 101,

    [Description("Do not use.")]
    BeginSystemChange = 102,

    [Description("A restore point was requested by the device driver, "
               + "for example, a notification from the device driver of an imminent change. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    EndSystemChange = 103,

    [Description(
        "A restore point was requested by the operating system as part of a scheduled checkpoint, "
      + "for example, a monthly checkpoint or a checkpoint made every 24 hours. "
      + "This value corresponds to the SystemCheckpoint event.")]
    BeginNestedSystemCheckpoint = 104,

    [Description("A restore point was requested by the operating system, for example, "
               + "installation of Windows Update. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    EndNestedSystemCheckpoint = 105,

    [Description("A driver is being installed or uninstalled. "
               + "This value corresponds to the BeginSystemChange and EndSystemChange events.")]
    BeginDeviceDriverInstall = 106,

    [Description("A restore operation was canceled by the user. This value corresponds to the RestoreOperation event.")]
    EndDeviceDriverInstall = 107,

    [Description("A restore point was requested by the operating system and includes all settings "
               + "including user, machine, and application settings, for example, recording the settings at "
               + "the beginning of an AppX/MSI installation. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    BeginFirstRun = 108,

    [Description("A restore point was requested by the operating system, and includes all settings "
               + "including user, machine, and application settings, for example, "
               + "recording the settings at the beginning of an AppX/MSI de-installation. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    EndFirstRun = 109,

    /// <summary>
    /// The only member with no Description attribute, so a lookup of its description text finds
    /// none.
    /// </summary>
    CancelledOperation = 110
}
