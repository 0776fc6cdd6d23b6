/*
 * Forwards each System Restore operation to MsManagementInfraSystemRestoreUtil, adding nothing
 * except a conversion of the last restore status into RestoreStatus.
 */
using System;
using System.Collections.Generic;

namespace system_restore;

internal static class SystemRestoreUtil
{
    public static List<RestorePoint> ListRestorePoints()
        => MsManagementInfraSystemRestoreUtil.ListRestorePoints();

    public static void CreateRestorePoint(string description, EventType eventType, RestoreType restoreType)
        => MsManagementInfraSystemRestoreUtil.CreateRestorePoint(description, eventType, restoreType);

    public static void Restore(int sequenceNumber)
        => MsManagementInfraSystemRestoreUtil.Restore(sequenceNumber);

    public static void Enable(string volumeLetter, bool waitTilEnabled)
        => MsManagementInfraSystemRestoreUtil.Enable(volumeLetter, waitTilEnabled);

    public static void Disable(string volumeLetter)
        => MsManagementInfraSystemRestoreUtil.Disable(volumeLetter);

    public static RestoreStatus GetLastRestoreStatus()
        => Enum.Parse<RestoreStatus>(MsManagementInfraSystemRestoreUtil.GetLastRestoreStatus().ToString());
}
