using System.Diagnostics;
using lw.log;
using system_restore;

namespace package_create.Internal
{
    /// <summary>
    /// Rolls the capture machine back after the work: to a restore point taken before it, or with
    /// an alternate restore command.
    /// </summary>
    public static class SystemRestoreUtil
    {
        /// <summary>
        /// Enables system restore, lets a restore point be made at once, and adds one with the
        /// description, replacing an older one of the same description. Nothing with an alternate
        /// restore command or noSystemRestore.
        /// </summary>
        public static void Backup(bool noSystemRestore, string description, string altRestoreCmd, string altRestoreCmdArgs)
        {
            Log.MethodParams(noSystemRestore, description, altRestoreCmd, altRestoreCmdArgs);
            if (!string.IsNullOrEmpty(altRestoreCmd) || noSystemRestore)
            {
                Log.Debug("no restore point taken");
                return;
            }
            SystemRestore.Enable("", true);
            SystemRestore.SetFrequency(0);
            while (SystemRestore.GetRestorePoint(description) != null)
            {
                SystemRestore.DeleteRestorePoint(description);
            }
            SystemRestore.AddRestorePoint(description, EventType.BeginSystemChange, RestoreType.Checkpoint);
        }

        /// <summary>
        /// Runs the alternate restore command when there is one; otherwise, unless noSystemRestore,
        /// restores to the restore point with the description and restarts in restartWaitSec seconds.
        /// </summary>
        public static void Restore(bool noSystemRestore, string description, int restartWaitSec, string altRestoreCmd, string altRestoreCmdArgs)
        {
            Log.MethodParams(noSystemRestore, description, restartWaitSec, altRestoreCmd, altRestoreCmdArgs);
            if (!string.IsNullOrEmpty(altRestoreCmd))
            {
                using var process = Process.Start(new ProcessStartInfo { FileName = altRestoreCmd, Arguments = altRestoreCmdArgs ?? "", UseShellExecute = false });
                process.WaitForExit();
                Log.Debug($"alternate restore command exit code : {process.ExitCode}");
                return;
            }
            if (noSystemRestore)
            {
                return;
            }
            if (SystemRestore.GetRestorePoint(description) == null)
            {
                Log.Warn($"could not find restore point with description '{description}', nothing to restore");
                return;
            }
            SystemRestore.Restore(description);
            SystemRestore.RestartMachine(restartWaitSec);
        }
    }
}
