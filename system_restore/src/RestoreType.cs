/*
 * Maps restore type names to explicit integer values, with Description attributes on the members
 * numbered 0 through 10 only. The numbering has gaps, for example there is no 11 or 16, and it
 * ends at 125. A C# cast still accepts an unlisted number, so (RestoreType)11 is a valid value
 * whose ToString prints "11" instead of a name.
 */
using System.ComponentModel;

namespace system_restore;

/// <summary>
/// ApplicationInstall has the value 0, so a RestoreType that was never assigned, such as a new
/// RestorePoint's RestoreType, reads as ApplicationInstall.
/// </summary>
public enum RestoreType
{
    [Description("Do not use.")]
    ApplicationInstall = 0,

    [Description("Do not use.")]
    ApplicationUninstall = 1,

    [Description("A restore point was requested directly by the user."
               + " This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    DesktopSetting = 2,

    [Description("A restore point was requested by the device driver, for example, "
               + "a notification from the device driver of an imminent change. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    AccessibilitySetting = 3,

    [Description(
        "A restore point was requested by the operating system as part of a scheduled checkpoint, "
      + "for example, a monthly checkpoint or a checkpoint made every 24 hours. "
      + "This value corresponds to the SystemCheckpoint event.")]
    OeSetting = 4,

    [Description("A restore point was requested by the operating system, "
               + "for example, installation of Windows Update. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    ApplicationRun = 5,

    [Description("A driver is being installed or uninstalled. "
               + "This value corresponds to the BeginSystemChange and EndSystemChange events.")]
    RestoreOperation = 6,

    [Description("A restore operation was canceled by the user. This value corresponds to the RestoreOperation event.")]
    WindowsShutdown = 7,

    [Description("A driver is being installed or uninstalled. "
               + "This value corresponds to the BeginSystemChange and EndSystemChange events.")]
    WindowsBoot = 8,

    [Description("A restore point was requested by the operating system and includes all settings including "
               + "user, machine, and application settings, for example, recording the settings at "
               + "the beginning of an AppX/MSI installation. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    MachineSetting = 9,

    [Description("A restore point was requested by the operating system, and includes all settings "
               + "including user, machine, and application settings, for example, "
               + "recording the settings at the beginning of an AppX/MSI de-installation. "
               + "This value corresponds to the BeginNestedSystemChange and EndNestedSystemChange events.")]
    ApplicationUninstall1 = 10,
    /// <summary>
    /// From here on, members carry no Description attribute, so a description lookup finds no text
    /// for them.
    /// </summary>
    Device = 12,
    Firewall = 13,
    ApplicationInstall1 = 14,
    ApplicationUninstall2 = 15,
    Checkpoint = 17,
    WindowsRestore = 18,
    CanceledRestore = 19,
    Backup = 20,
    Modify = 30,
    Root = 31,
    Pp = 32,
    AssumeKeyValue = 125
}
