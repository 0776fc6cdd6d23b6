using System;
using System.Diagnostics;
using lw.log;

namespace agent_service.Internal {
    /// <summary>
    /// The machine optimization tool, which tunes the capture machine for packaging.
    /// </summary>
    internal static class MachineOptimizationToolExe {
        public static void Run(string arguments, string workingDirectory, int? timeoutMs) {
            Log.MethodParams(arguments, workingDirectory, timeoutMs);
            OutsideTool.Run("MachineOptimizationTool.exe", arguments, workingDirectory, timeoutMs);
        }
    }

    /// <summary>
    /// The runtime installer, which installs the runtimes packaged applications commonly need.
    /// </summary>
    internal static class RuntimeInstallerExe {
        public static void Run() {
            Log.MethodParams();
            OutsideTool.Run("RuntimeInstaller.exe", null, null, null);
        }
    }

    internal static class OutsideTool {
        /// <summary>
        /// Runs the tool from the path and waits for it (null: no timeout); a timeout or a non-zero
        /// exit code fails.
        /// </summary>
        public static void Run(string fileName, string arguments, string workingDirectory, int? timeoutMs) {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments ?? "") { UseShellExecute = false, WorkingDirectory = workingDirectory ?? "" });
            if (!process.WaitForExit(timeoutMs ?? -1)) {
                process.Kill(true);
                throw new TimeoutException($"{fileName} did not finish within {timeoutMs} ms");
            }
            Log.Debug($"{fileName} exit code : {process.ExitCode}");
            if (process.ExitCode != 0) {
                throw new Exception($"{fileName} failed with exit code {process.ExitCode}");
            }
        }
    }
}
