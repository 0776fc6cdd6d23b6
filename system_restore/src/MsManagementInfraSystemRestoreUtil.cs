/*
 * Lists, creates and rolls back to Windows restore points and turns protection on or off per
 * volume, all through the SystemRestore class in the root\default namespace. ListRestorePoints
 * queries every instance and maps its properties onto RestorePoint. The other operations go
 * through Invoke, which turns name/value pairs into input parameters, calls the class method and
 * throws when the method reports a nonzero code. Each call opens and disposes its own CimSession,
 * so no state is shared between calls and they may come in any order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using lw.log;
using Microsoft.Management.Infrastructure;

namespace system_restore;

/// <summary>
/// System restore through the WMI SystemRestore class in root\default.
/// </summary>
internal static class MsManagementInfraSystemRestoreUtil
{
    /// <summary>
    /// Every query and method call here targets this namespace and class together.
    /// </summary>
    private const string NamespaceName = @"root\default";
    private const string ClassName = "SystemRestore";

    public static List<RestorePoint> ListRestorePoints()
    {
        // A null computer name opens a session on the local machine.
        using var session = CimSession.Create(null);
        return session.QueryInstances(NamespaceName, "WQL", $"SELECT * FROM {ClassName}")
                      .Select(instance => new RestorePoint
                      {
                          Description = instance.CimInstanceProperties["Description"].Value?.ToString() ?? "",
                          RestoreType = (RestoreType)Convert.ToInt32(instance.CimInstanceProperties["RestorePointType"].Value),
                          SequenceNumber = Convert.ToInt32(instance.CimInstanceProperties["SequenceNumber"].Value),
                          EventType = (EventType)Convert.ToInt32(instance.CimInstanceProperties["EventType"].Value),
                          // CreationTime is a WMI datetime string, e.g. 20240131120000.000000-000, in UTC.
                          CreationTime = DateTime.ParseExact(instance.CimInstanceProperties["CreationTime"].Value!.ToString()![..14],
                                                             "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                                                             DateTimeStyles.AssumeUniversal)
                      })
                      .ToList();
    }

    /// <summary>
    /// Enum values go over as uint, so both enums must hold non-negative values.
    /// </summary>
    public static void CreateRestorePoint(string description, EventType eventType, RestoreType restoreType) =>
        Invoke("CreateRestorePoint", ("Description", description), ("RestorePointType", (uint)restoreType),
               ("EventType", (uint)eventType));

    /// <summary>
    /// A negative sequence number wraps to a large uint instead of failing here.
    /// </summary>
    public static void Restore(int sequenceNumber) => Invoke("Restore", ("SequenceNumber", (uint)sequenceNumber));

    /// <summary>
    /// The volume letter is passed through unchanged as the Drive parameter.
    /// </summary>
    public static void Enable(string volumeLetter, bool waitTilEnabled) =>
        Invoke("Enable", ("Drive", volumeLetter), ("WaitTillEnabled", waitTilEnabled));

    public static void Disable(string volumeLetter) => Invoke("Disable", ("Drive", volumeLetter));

    /// <summary>
    /// The method's return value is the status itself.
    /// </summary>
    public static object GetLastRestoreStatus()
    {
        using var session = CimSession.Create(null);
        // Takes the method's return value as the result and asserts it is not null; no input
        // parameters are sent.
        return session.InvokeMethod(NamespaceName, ClassName, "GetLastRestoreStatus", new CimMethodParametersCollection())
                      .ReturnValue.Value!;
    }

    /// <summary>
    /// A nonzero return value is a Win32 error code.
    /// </summary>
    private static void Invoke(string methodName, params (string Name, object Value)[] parameters)
    {
        // Logs the call before it runs, for example SystemRestore.Restore(SequenceNumber=5), so a
        // failing call still leaves a trace.
        Log.Debug($"{ClassName}.{methodName}({string.Join(", ", parameters.Select(p => $"{p.Name}={p.Value}"))})");
        using var session = CimSession.Create(null);
        var methodParameters = new CimMethodParametersCollection();
        foreach (var (name, value) in parameters)
            methodParameters.Add(CimMethodParameter.Create(name, value, CimFlags.In));
        // A missing return value converts to 0 and counts as success.
        var returnValue = Convert.ToInt32(session.InvokeMethod(NamespaceName, ClassName, methodName, methodParameters).ReturnValue.Value);
        if (returnValue != 0)
            throw new Exception($"{ClassName}.{methodName} failed, errorCode was: '{returnValue}', message was: {new Win32Exception(returnValue).Message}.");
    }
}
