/*
 * Runs one installer for package creation. Run chooses where the installer runs from: a copy of
 * its whole folder, a copy of the file alone, or its original path. It writes the arguments beside
 * any copy and runs an .msi through msiexec. It then enforces the timeout and the expected exit
 * code through the two exception types, which PackageCreate turns into return codes.
 * GetRemoteMsiInstallerFromArgs finds the .msi an msiexec command names, so that file can be
 * checked before any install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using fpa_model;
using lw.log;

namespace package_create.Internal
{
    /// <summary>
    /// Runs one installer, by default from a local copy in the installer temp folder.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// Beside an installer's copy, its arguments, for the call to home.
        /// </summary>
        public const string ArgsFileName = "installer.args";

        /// <summary>
        /// Returns the installer's exit code. Throws InstallerTimeoutException when it runs past
        /// timeoutMs, and InstallerExitCodeException when it exits with another code than expected.
        /// </summary>
        public static int Run(string installerFilePath, string installerArgs, int? expectedExitCode, int? timeoutMs, int? msAfterExit,
            bool dontCopyInstallerLocal, bool copyInstallerFolderLocal, string installerFolder, string localTempPath,
            out string tempDir, out string tempFile)
        {
            Log.MethodParams(installerFilePath, installerArgs, expectedExitCode, timeoutMs, msAfterExit, dontCopyInstallerLocal, copyInstallerFolderLocal, installerFolder, localTempPath);
            tempDir = null;
            tempFile = null;
            // Each installer gets its own folder under the temp path, so installers with the same
            // file name do not overwrite each other.
            var copyDir = Path.Combine(localTempPath, $"{Directory.GetDirectories(localTempPath).Length + 1}");
            // Giving an installer folder implies a folder copy even without
            // CopyInstallerFolderLocal. Without one, the installer's own folder is copied.
            if (copyInstallerFolderLocal || !string.IsNullOrEmpty(installerFolder))
            {
                var sourceDir = string.IsNullOrEmpty(installerFolder) ? Path.GetDirectoryName(Path.GetFullPath(installerFilePath)) : installerFolder;
                Log.Debug($"copying installer folder '{sourceDir}' to '{copyDir}'");
                CopyDirectory(sourceDir, copyDir);
                var relativePath = Path.GetRelativePath(sourceDir, installerFilePath);
                // An installer outside the copied folder has a relative path starting with "..",
                // so it goes to the copy's root by file name. D:\a\setup.exe with folder D:\b
                // becomes <copy>\setup.exe, while D:\a\sub\setup.exe with folder D:\a stays at
                // <copy>\sub\setup.exe.
                tempFile = relativePath.StartsWith("..") ? Path.Combine(copyDir, Path.GetFileName(installerFilePath)) : Path.Combine(copyDir, relativePath);
                // Copied only when the folder copy does not already hold it, which is when it came
                // from outside that folder.
                if (!File.Exists(tempFile)) { File.Copy(installerFilePath, tempFile); }
                tempDir = copyDir;
            }
            else if (!dontCopyInstallerLocal)
            {
                Log.Debug($"copying installer '{installerFilePath}' to '{copyDir}'");
                // Only the installer file goes into the numbered folder.
                Directory.CreateDirectory(copyDir);
                tempFile = Path.Combine(copyDir, Path.GetFileName(installerFilePath));
                File.Copy(installerFilePath, tempFile);
                tempDir = copyDir;
            }

            // With no copy, tempDir and tempFile stay null, no args file is written and the
            // installer runs from its original path.
            if (tempDir != null)
            {
                // Null arguments are written as an empty file.
                File.WriteAllText(Path.Combine(tempDir, ArgsFileName), installerArgs ?? "");
            }

            var fileName = tempFile ?? installerFilePath;
            var arguments = installerArgs ?? "";
            // An .msi is installed by msiexec, quietly.
            if (fileName.EndsWith(".msi", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, <copy>\app.msi with no arguments becomes /i "<copy>\app.msi" /qn,
                // and Trim drops the space that empty arguments leave at the end.
                arguments = $"/i \"{fileName}\" /qn {arguments}".Trim();
                fileName = "msiexec.exe";
            }

            Log.Debug($"running '{fileName}' '{arguments}'");
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(tempFile ?? installerFilePath))
            });
            // A null timeout falls back to the default. Kill(true) ends the whole process tree,
            // child processes included.
            if (!process.WaitForExit(timeoutMs ?? PackageCreateArgs.DefaultInstallerTimeoutMs))
            {
                process.Kill(true);
                throw new InstallerTimeoutException($"installer '{installerFilePath}' did not finish within {timeoutMs} ms");
            }
            var exitCode = process.ExitCode;
            Log.Debug($"installer exit code : {exitCode}");
            // A null expected code falls back to the default; a match returns normally.
            if (exitCode != (expectedExitCode ?? PackageCreateArgs.DefaultInstallerExitCode))
            {
                throw new InstallerExitCodeException(exitCode, expectedExitCode ?? PackageCreateArgs.DefaultInstallerExitCode);
            }
            // A null msAfterExit compares false, so there is no wait.
            if (msAfterExit > 0)
            {
                Log.Debug($"waiting {msAfterExit} ms after the installer exited");
                Thread.Sleep(msAfterExit.Value);
            }
            return exitCode;
        }

        /// <summary>
        /// The .msi that an msiexec command line installs, or null.
        /// </summary>
        public static string GetRemoteMsiInstallerFromArgs(string installer, string installerArgs)
        {
            Log.MethodParams(installer, installerArgs);
            // Only commands whose file name is msiexec count, in any folder and with or without
            // .exe. Backslashes are turned into slashes so the file name is found on any platform.
            if (string.IsNullOrEmpty(installer) || string.IsNullOrEmpty(installerArgs) ||
                !Path.GetFileNameWithoutExtension(installer.Replace('\\', '/')).Equals("msiexec", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }
            // The quoted form is tried first so spaces survive: /i "C:\pkg\my app.msi" /qn gives
            // C:\pkg\my app.msi, while /i C:\pkg\app.msi gives C:\pkg\app.msi. Only the first .msi
            // named is returned.
            var match = Regex.Match(installerArgs, "\"([^\"]+\\.msi)\"|(\\S+\\.msi)", RegexOptions.IgnoreCase);
            return match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : null;
        }

        private static void CopyDirectory(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            // Folders are created first so every file's parent exists; empty folders are copied
            // too.
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
            }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // File.Copy without overwrite throws when a file already exists at the
                // destination.
                File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
            }
        }
    }

    public class InstallerTimeoutException : Exception
    {
        public InstallerTimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Keeps the installer's actual code so PackageCreate can return it as its result.
    /// </summary>
    public class InstallerExitCodeException : Exception
    {
        public InstallerExitCodeException(int actualExitCode, int expectedExitCode)
            : base($"installer exit code was {actualExitCode}, expected {expectedExitCode}")
        {
            ActualExitCode = actualExitCode;
        }

        public int ActualExitCode { get; }
    }
}
