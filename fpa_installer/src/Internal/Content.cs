using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using lw.log;
using Microsoft.Win32;

namespace fpa_installer.Internal {
    /// <summary>
    /// The product's program files, packed into this installer at build time.
    /// </summary>
    internal static class FileSystemContent {
        private const string ResourceName = "fpa_installer.Payload.program-files.zip";

        public static void Extract(string path) {
            Log.MethodParams(path);
            using var payload = Payload();
            payload.ExtractToDirectory(path, true);
        }

        /// <summary>
        /// Lays the files into installPath through temp; true when a file could not be replaced
        /// and a reboot is needed.
        /// </summary>
        public static bool Install(string installPath, string temp) {
            Log.MethodParams(installPath, temp);
            var staging = Path.Combine(temp, "program-files");
            Extract(staging);
            var warning = false;
            foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories)) {
                var target = Path.Combine(installPath, Path.GetRelativePath(staging, file));
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, true);
                } catch (IOException ex) {
                    Log.Warn($"unable to replace '{target}' {ex.Message}");
                    warning = true;
                }
            }
            return warning;
        }

        /// <summary>
        /// Removes the installed program files; true when a file could not be removed and a reboot
        /// is needed.
        /// </summary>
        public static bool Uninstall(string uninstallPath, string appName) {
            Log.MethodParams(uninstallPath, appName);
            var warning = false;
            using var payload = Payload();
            foreach (var entry in payload.Entries) {
                var target = Path.Combine(uninstallPath, entry.FullName);
                try {
                    if (File.Exists(target)) File.Delete(target);
                } catch (IOException ex) {
                    Log.Warn($"unable to remove '{target}' {ex.Message}");
                    warning = true;
                }
            }
            return warning;
        }

        private static ZipArchive Payload() => new ZipArchive(typeof(FileSystemContent).Assembly.GetManifestResourceStream(ResourceName)!);
    }

    /// <summary>
    /// The .NET hosting installer, packed into this installer at build time.
    /// </summary>
    internal static class DotNetHostingContent {
        private const string FileName = "dotnet-hosting-win.exe";

        public static void Extract(string path) {
            Log.MethodParams(path);
            Directory.CreateDirectory(path);
            var file = Path.Combine(path, FileName);
            using (var resource = typeof(DotNetHostingContent).Assembly.GetManifestResourceStream($"fpa_installer.Payload.{FileName}")!)
            using (var stream = File.Create(file)) {
                resource.CopyTo(stream);
            }
            if (!OperatingSystem.IsWindows()) {
                File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
            }
        }

        /// <summary>
        /// Runs the hosting installer from temp, quietly; it fails unless the runtime is in place.
        /// </summary>
        public static void Install(string temp) {
            Log.MethodParams(temp);
            Extract(temp);
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(temp, FileName), "/install /quiet /norestart") { UseShellExecute = false })!;
            process.WaitForExit();
            if (process.ExitCode != 0) {
                throw new Exception($"{FileName} failed with exit code {process.ExitCode}");
            }
        }
    }

    /// <summary>
    /// Where the product is installed, under the vendor's key.
    /// </summary>
    internal static class RegistryContent {
        private const string VendorKey = @"SOFTWARE\Renvetor Labs";

        public static void Install(string installPath, string appName) {
            Log.MethodParams(installPath, appName);
            using var key = Registry.LocalMachine.CreateSubKey($@"{VendorKey}\{appName}");
            key.SetValue("InstallPath", installPath, RegistryValueKind.String);
        }

        public static string? GetPath(string appName) {
            Log.MethodParams(appName);
            using var key = Registry.LocalMachine.OpenSubKey($@"{VendorKey}\{appName}");
            return key?.GetValue("InstallPath")?.ToString();
        }

        public static void Uninstall(string appName) {
            Log.MethodParams(appName);
            Registry.LocalMachine.DeleteSubKeyTree($@"{VendorKey}\{appName}", false);
        }
    }
}
