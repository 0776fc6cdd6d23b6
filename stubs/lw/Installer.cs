// Replacement of the maker's lw.system.installer: Add/Remove Programs entries (in the registry stand-in) and
// the removal of an install folder after the installer has exited.
#nullable enable

using lw.log;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace lw.system.installer
{
    public static class Cleanup
    {
        /// <summary>
        /// Removes the folder delayMs after this process has exited, from a process of its own, so
        /// that a program can remove the folder it runs from.
        /// </summary>
        public static void RunAsync(string appName, string path, int delayMs)
        {
            Log.MethodParams(appName, path, delayMs);
            var script = $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.2; done; sleep {delayMs / 1000.0:0.###}; rm -rf \"$1\"";
            Process.Start(new ProcessStartInfo("sh") { ArgumentList = { "-c", script, "sh", path }, UseShellExecute = false });
        }
    }

    public static class AddRemovePrograms
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The programs list entry of appName: its name, version and publisher from the installer's
        /// assembly, unless given, and how to uninstall it.
        /// </summary>
        public static void Add(string installPath, string appName, Assembly assembly, string? publisher, string? displayVersion, string? displayIcon,
            string? uninstallString, string displayName)
        {
            Log.MethodParams(installPath, appName, assembly.GetName().Name, publisher, displayVersion, displayIcon, uninstallString, displayName);
            using var key = Registry.LocalMachine.CreateSubKey($@"{UninstallKey}\{appName}");
            key.SetValue("DisplayName", displayName, RegistryValueKind.String);
            key.SetValue("DisplayVersion", displayVersion ?? assembly.GetName().Version?.ToString() ?? "", RegistryValueKind.String);
            key.SetValue("Publisher", publisher ?? assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "", RegistryValueKind.String);
            key.SetValue("InstallLocation", installPath, RegistryValueKind.String);
            key.SetValue("DisplayIcon", displayIcon ?? "", RegistryValueKind.String);
            key.SetValue("UninstallString", uninstallString ?? $"\"{Path.ChangeExtension(assembly.Location, ".exe")}\" Uninstall /Path \"{installPath}\"", RegistryValueKind.String);
        }

        public static void Uninstall(string appName)
        {
            Log.MethodParams(appName);
            Registry.LocalMachine.DeleteSubKeyTree($@"{UninstallKey}\{appName}", false);
        }
    }
}
