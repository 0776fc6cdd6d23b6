using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using fpa_model;
using lw.log;

namespace agent_service.Internal {
    /// <summary>
    /// Runs package-create's Package command, which is installed beside this program.
    /// </summary>
    internal static class PackageCreateExe {
        /// <summary>
        /// Returns package-create's exit code, with what it wrote. In mock mode nothing runs and the
        /// expected installer exit code is returned.
        /// </summary>
        public static int Run(PackageCreateArgs args, bool mock, out StringBuilder stdout, out StringBuilder stderr) {
            Log.MethodParams(args.Name, mock);
            stdout = new StringBuilder();
            stderr = new StringBuilder();
            if (mock) {
                stdout.AppendLine($"mock package create '{args.Name}'");
                return args.InstallerExitCode.GetValueOrDefault();
            }

            var startInfo = new ProcessStartInfo("dotnet") {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "package-create.dll"));
            startInfo.ArgumentList.Add("Package");
            // Every argument that is set goes on the command line as /Name value.
            foreach (var property in typeof(PackageCreateArgs).GetProperties()) {
                var value = property.GetValue(args);
                if (value != null) {
                    startInfo.ArgumentList.Add("/" + property.Name);
                    startInfo.ArgumentList.Add(value.ToString());
                }
            }

            using var process = new Process { StartInfo = startInfo };
            var output = stdout;
            var error = stderr;
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            Log.Debug($"package-create exit code : {process.ExitCode}");
            return process.ExitCode;
        }
    }
}
