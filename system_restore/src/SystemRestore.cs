/*
 * Wraps Windows System Restore: listing, creating, restoring, enabling and disabling go through
 * SystemRestoreUtil, deleting calls SRRemoveRestorePoint in SrClient.dll directly, and the
 * creation frequency and DisableSR policy are HKLM registry values. Lookups by sequence number or
 * description each fetch the full list and take the first match. The description-based Restore and
 * DeleteRestorePoint turn the description into a sequence number that way, then call their numeric
 * overloads. Each method with a body first logs through Log.MethodParams.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using lw.log;
using lw.system.service_process;
using lw.system.validation;
using Microsoft.Win32;

namespace system_restore
{
    public static class SystemRestore
    {
        /// <summary>
        /// The int result is treated as a Win32 error code, where 0 means success.
        /// </summary>
        [DllImport("SrClient.dll")]
        public static extern int SRRemoveRestorePoint(int index);

        public static void Enable(string volumeLetter, bool waitTilEnabled)
        {
            Log.MethodParams(volumeLetter, waitTilEnabled);

            // The swprv service cannot be started while it is disabled, so switch it to 'Manual'
            // which means it can be started, otherwise you get "Cannot start, the service is disabled".
            if (Service.GetStartMode("swprv") == ServiceStartMode.Disabled)
                Service.SetStartMode("swprv", ServiceStartMode.Manual);

            // The same check for the Volume Shadow Copy service.
            if (Service.GetStartMode("VSS") == ServiceStartMode.Disabled)
                Service.SetStartMode("VSS", ServiceStartMode.Manual);

            SystemRestoreUtil.Enable(volumeLetter, waitTilEnabled);
        }

        public static void Disable(string volumeLetter)
        {
            Log.MethodParams(volumeLetter);
            SystemRestoreUtil.Disable(volumeLetter);
        }

        /// <summary>
        /// Throws when no restore point has a matching description, unlike
        /// DeleteRestorePoint(string), which only logs and returns.
        /// </summary>
        public static void Restore(string description)
        {
            Log.MethodParams(description);
            Validate.IsNotNullOrEmpty(description, "description");

            var restorePoint = GetRestorePoint(description);
            if (restorePoint == null)
                throw new Exception($"could not find restore point with description '{description}'");

            Restore(restorePoint.SequenceNumber);
        }

        public static void Restore(int sequenceNumber)
        {
            Log.MethodParams(sequenceNumber);
            SystemRestoreUtil.Restore(sequenceNumber);
        }

        public static int? GetFrequency()
        {
            Log.MethodParams();
            using var subKey =
                Registry.LocalMachine.OpenSubKey(@"software\microsoft\windows nt\currentversion\SystemRestore");
            // A missing key, a missing value or text that does not parse as an int all give null,
            // for example "abc" gives null and "0" gives 0.
            return int.TryParse(subKey?.GetValue("SystemRestorePointCreationFrequency")?.ToString(), out var intVal)
                       ? intVal
                       : null;
        }

        /// <summary>
        /// If the key does not exist, OpenSubKey returns null and the null-conditional calls make
        /// the method do nothing without an error.
        /// </summary>
        public static void SetFrequency(int? frequency = 0)
        {
            Log.MethodParams();
            using var subKey = Registry.LocalMachine.OpenSubKey(@"software\microsoft\windows nt\currentversion\SystemRestore",
                                                                RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (frequency == null)
                subKey?.DeleteValue("SystemRestorePointCreationFrequency", false);
            else
                subKey?.SetValue("SystemRestorePointCreationFrequency", frequency, RegistryValueKind.DWord);
        }

        public static int? GetDisableSr()
        {
            Log.MethodParams();
            using var subKey =
                Registry.LocalMachine.OpenSubKey(@"software\policies\microsoft\windows nt\SystemRestore");
            return int.TryParse(subKey?.GetValue("DisableSR")?.ToString(), out var intVal) ? intVal : null;
        }

        /// <summary>
        /// Writes 1 only for true, while false and null both write 0, and nothing is written if the
        /// policy key does not exist.
        /// </summary>
        public static void SetDisableSr(bool? disableSr)
        {
            Log.MethodParams(disableSr);
            using var subKey = Registry.LocalMachine.OpenSubKey(@"software\policies\microsoft\windows nt\SystemRestore",
                                                                RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (subKey == null)
                return;
            subKey.SetValue("DisableSR", disableSr == true ? 1 : 0, RegistryValueKind.DWord);
        }

        public static void AddRestorePoint(string description, EventType eventType, RestoreType restoreType)
        {
            Log.MethodParams(description, eventType, restoreType);
            Validate.IsNotNullOrEmpty(description, "description");
            SystemRestoreUtil.CreateRestorePoint(description, eventType, restoreType);
        }

        /// <summary>
        /// Without the Validate call that Restore(string) makes, a null description ends in an
        /// exception from the Equals call in GetRestorePoint.
        /// </summary>
        public static void DeleteRestorePoint(string description)
        {
            Log.MethodParams(description);

            var restorePoint = GetRestorePoint(description);
            if (restorePoint == null)
            {
                Log.Info($"could not find restore point with description '{description}'");
                return;
            }

            DeleteRestorePoint(restorePoint.SequenceNumber);
        }

        public static void DeleteRestorePoint(int sequenceNumber)
        {
            Log.MethodParams(sequenceNumber);

            var result = SRRemoveRestorePoint(sequenceNumber);
            // A non-zero code is turned into text through Win32Exception, for example 2 gives the
            // system's message for that error number.
            if (result != 0)
                throw new Exception(
                    $"DeleteRestorePoint failed, errorCode was: '{result}', message was: {new Win32Exception(result).Message}.");
        }

        public static RestorePoint? GetRestorePoint(int sequenceNumber)
        {
            Log.MethodParams(sequenceNumber);
            return ListRestorePoints().FirstOrDefault(x => sequenceNumber == x.SequenceNumber);
        }

        public static RestorePoint? GetRestorePoint(string description)
        {
            Log.MethodParams(description);
            Validate.IsNotNullOrEmpty(description, "description");
            // Comparison ignores case, so "Before Update" matches "before update", and when two
            // points share a description the first one in list order wins.
            return ListRestorePoints()
                .FirstOrDefault(x => description.Equals(x.Description, StringComparison.InvariantCultureIgnoreCase));
        }

        public static List<RestorePoint> ListRestorePoints()
        {
            Log.MethodParams();
            return SystemRestoreUtil.ListRestorePoints();
        }

        /// <summary>
        /// restart the machine
        /// </summary>
        public static void RestartMachine(int waitSec)
        {
            Log.MethodParams();
            // Runs a hidden cmd that forces a reboot after waitSec seconds, for example 15 gives
            // "/C shutdown -f -r -t 15", and returns without waiting for the command to finish.
            _ = Process.Start(new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden, FileName = "cmd", Arguments = $"/C shutdown -f -r -t {waitSec}"
            });
        }

        public static RestoreStatus GetLastRestoreStatus()
        {
            Log.MethodParams();
            return SystemRestoreUtil.GetLastRestoreStatus();
        }
    }
}
