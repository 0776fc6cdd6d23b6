/*
 * Carries out each installer command on the local machine: extracting embedded content, installing
 * the base files, layering a primary or an agent on top, and uninstalling. Every install first
 * runs Uninstall to clear any earlier installation. If anything then throws, it runs Uninstall
 * again with cleanup and rethrows. Install records the install folder in the registry under
 * AppName, and UninstallPath reads it back to decide what to remove. A temp folder comes from
 * TempPath and is deleted in finally blocks whether or not the install succeeded. Install and
 * Uninstall return a warning flag; when it is set, LogWarning prints a reboot notice.
 */
using fpa_installer.Internal;
using fpa_installer.Internal.ServiceContent;
using lw.log;
using lw.system.installer;
using lw.system.reflection;
using System;
using System.IO;
using System.Reflection;

namespace fpa_installer {
    public static class Installer {
        /// <summary>name of application</summary>
        internal const string AppName = "FlexApp Packaging Automation";

        /// <summary>install path</summary>
        private const string DefaultFolder = @"Renvetor Labs\" + AppName;

        /// <summary>extract all embedded content to path</summary>
        public static void Extract(string? path) {
            Log.MethodParams(path);

            // A null path means the current working directory. Any %VAR% tokens are expanded
            // before both content sets are written there.
            path ??= Directory.GetCurrentDirectory();
            path = Environment.ExpandEnvironmentVariables(path);

            FileSystemContent.Extract(path);
            DotNetHostingContent.Extract(path);
        }

        /// <summary>install command</summary>
        public static bool Install(string? subName, string? path, string? temp, bool? acceptEula, LogLevel? logLevel, string? logPath) {
            Log.MethodParams(subName, path, temp, acceptEula, logLevel, logPath);

            // A missing or false AcceptEula stops before anything changes. The method returns true
            // rather than throwing, and Program turns that into exit code 1.
            if(acceptEula!=true) {
                Log.Error(@"YOU MUST ACCEPT THE EULA VIA FLAG /AcceptEula IN ORDER TO INSTALL");
                Log.Error(@"EXTRACT THE EULA VIA EXE COMMAND 'fpa-installer.exe EULA /Path <folder>'");
                return true;
            }

            // UNC paths such as \\server\share are rejected up front, before any uninstall or file
            // work.
            if (path != null && path.StartsWith(@"\\")) {
                throw new Exception(@"path cannot start with \\");
            }

            // The ProgramFiles default is used only when path is null. An empty string passes
            // through unchanged and is caught by the check below.
            var installPath = InstallPath(path);
            temp = TempPath(temp);
            Log.Debug($"installPath : {installPath}");
            Log.Debug($"temp        : {temp}");

            if (string.IsNullOrEmpty(installPath)) {
                throw new ArgumentException("installPath cannot be null or empty");
            }
            if (string.IsNullOrEmpty(temp)) {
                throw new ArgumentException("temp cannot be null or empty");
            }

            // Collects reboot warnings from the uninstall and file steps with |=, so any single
            // true keeps the result true.
            var warning = false;
            try {
                // Removing any previous installation first lets install double as an upgrade. This
                // call gets the raw path rather than installPath, and runCleanup is false, so
                // Cleanup.RunAsync is skipped.
                Log.Info("RUNNING UNINSTALL BEFORE INSTALL");
                //uninstall first
                warning |= Uninstall(path, logLevel, logPath, false, default, default, default);
                Log.Info("UNINSTALL BEFORE INSTALL COMPLETED");

                //install dotnet core
                DotNetHostingContent.Install(temp);

                //extract dotnet files into install folder
                warning |= FileSystemContent.Install(installPath, temp);

                //write important basic info to registry
                RegistryContent.Install(installPath, AppName);

                //add/remove programs entry
                var installDesc = AppName;
                // For example, subName "Agent" gives the description AppName + " Agent", while a
                // plain install uses AppName alone.
                if (subName != null) installDesc += $" {subName}";
                AddRemovePrograms.Add(installPath, AppName, Assembly.GetEntryAssembly()!, null, null, null, null, installDesc);

                if (warning) LogWarning();
            } catch (Exception ex) {
                // Any failure rolls back with a full Uninstall, with cleanup on, against
                // installPath. The exception is then rethrown so the caller still sees it.
                Log.Error($"error : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                Log.Error("an error occurred during install, will now attempt to cleanup/uninstall");
                Uninstall(installPath, logLevel, logPath, true, default, default, default);
                throw;
            } finally {
                //delete temp files if possible
                try {
                    // Removing temp is best-effort: errors are swallowed so they cannot replace
                    // the result or the exception being rethrown.
                    if (Directory.Exists(temp)) Directory.Delete(temp, true);
                } catch { }
            }

            return warning;
        }

        /// <summary>uninstall command</summary>
        public static bool Uninstall(string? path, LogLevel? logLevel, string? logPath, bool runCleanup, string? primaryAddress, string? primaryUsername, string? primaryPassword) {
            // Secrets pass through Mask, so the log shows only whether a password was given.
            Log.MethodParams(path, logLevel, logPath, runCleanup, primaryAddress, primaryUsername, Mask(primaryPassword));

            // figure out where we have installed from registry
            var uninstallPath = UninstallPath(path);
            // When no existing folder is found, nothing is removed and false is returned. On a
            // first install this is the normal path.
            if (string.IsNullOrEmpty(uninstallPath)) {
                Log.Warn("unable to find where application is installed, will not attempt uninstall");
                return false;
            }
            Log.Info(@"   uninstalling from '" + uninstallPath + "'");

            // Only FileSystemContent.Uninstall sets this flag, and its result is assigned rather
            // than ORed.
            var warning = false;


            //remove winservices
            TryWarn(ContainerService.Uninstall);
            // Each step runs through TryWarn, so a failing step is logged as a warning and the
            // rest still run. Such failures do not set the returned warning flag. Services are
            // removed before their files are deleted.
            TryWarn(BrisatecProcInfoService.Uninstall);

            //if primary remove services and uninstall certificates
            TryWarn(()=>Primary.Uninstall(uninstallPath, logLevel, logPath));

            //if agent remove from primary
            TryWarn(()=>Agent.Uninstall(uninstallPath, logLevel, logPath, primaryAddress, primaryUsername, primaryPassword));

            //remove dotnet files
            TryWarn(() => { warning = FileSystemContent.Uninstall(uninstallPath, AppName); });

            //remove add/remove programs entries
            TryWarn(()=>AddRemovePrograms.Uninstall(AppName));

            //remove registry keys
            TryWarn(()=>RegistryContent.Uninstall(AppName));

            // Only when runCleanup is true (the Uninstall command and the rollback paths) does
            // this start Cleanup.RunAsync, with this program's assembly name and the uninstall
            // folder.
            if (runCleanup) TryWarn(()=>lw.system.installer.Cleanup.RunAsync(typeof(Program).Assembly.GetName().Name!, uninstallPath, 2000));

            if (warning) LogWarning();

            return warning;
        }

        /// <summary>install primary command</summary>
        public static int InstallPrimary(string? path, string? temp, string? port,
            string? serviceUsername, string? servicePassword, LogLevel? serviceLogLevel, string? serviceLogPath,
            string? primaryUsername, string? primaryPassword,
            bool? noAuth, string? certificateFile, string? certificatePassword,
            bool? acceptEula, LogLevel? logLevel, string? logPath) {
            Log.MethodParams(path, temp, port, serviceUsername, Mask(servicePassword), serviceLogLevel, serviceLogPath, primaryUsername, Mask(primaryPassword), noAuth, certificateFile, Mask(certificatePassword), acceptEula, logLevel, logPath);
            
            // Same EULA check as Install, but here it returns exit code 1 directly.
            if(acceptEula!=true) {
                Log.Error(@"YOU MUST ACCEPT THE EULA VIA FLAG /AcceptEula IN ORDER TO INSTALL");
                Log.Error(@"EXTRACT THE EULA VIA EXE COMMAND 'fpa-installer.exe EULA /Path <folder>'");
                return 1;
            }

            if (path != null && path.StartsWith(@"\\")) {
                throw new Exception(@"path cannot start with \\");
            }

            // Credentials are required unless noAuth is explicitly true; a null noAuth counts as
            // authentication enabled.
            if ((noAuth != true)) {
                if(string.IsNullOrEmpty(primaryUsername) || string.IsNullOrEmpty(primaryPassword)) {
                    throw new Exception("primaryUsername and primaryPassword are required");
                }
            }

            var installPath = InstallPath(path);
            temp = TempPath(temp);
            Log.Debug($"installPath : {installPath}");
            Log.Debug($"temp        : {temp}");

            if (string.IsNullOrEmpty(installPath)) {
                throw new ArgumentException("path cannot be null or empty");
            }
            if (string.IsNullOrEmpty(temp)) {
                throw new ArgumentException("temp cannot be null or empty");
            }


            // Steps run in order: uninstall, base install under the sub-name "Primary", service
            // install, then service start.
            var warning = false;
            try {
                Log.Info("RUNNING UNINSTALL BEFORE INSTALL");
                //uninstall first
                warning |= Uninstall(path, logLevel, logPath, false, default, default, default);
                Log.Info("UNINSTALL BEFORE INSTALL COMPLETED");

                // install (w/ temp folder)
                warning |= Install("Primary", installPath, temp, acceptEula, logLevel, logPath);

                //install services
                Primary.Install(installPath, temp, port,
                    serviceUsername, servicePassword, serviceLogLevel, serviceLogPath,
                    primaryUsername, primaryPassword,
                    noAuth, certificateFile, certificatePassword,
                    logLevel, logPath);

                // start all services
                Primary.Start();

                if (warning) LogWarning();
                // Returns 0 even when the reboot warning was logged. Failures reach the caller as
                // exceptions, not as return codes.
                return 0;
            } catch (Exception ex) {
                Log.Error($"error : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                Log.Error("an error occurred during install primary, will now attempt to cleanup/uninstall");
                // Rollback uses the raw path rather than installPath, and passes no primary
                // credentials.
                Uninstall(path, logLevel, logPath, true, default, default, default);
                throw;
            } finally {
                //delete temp files
                try {
                    // Best-effort removal, as in Install.
                    if (Directory.Exists(temp)) Directory.Delete(temp, true);
                } catch { }
            }
        }

        /// <summary>install agent command</summary>
        public static int InstallAgent(string? path, string? temp, string? port,
            string? serviceUsername, string? servicePassword, LogLevel? serviceLogLevel, string? serviceLogPath,
            string? agentUsername, string? agentPassword,
            bool? noAuth, string? certificateFile, string? certificatePassword,
            string? primaryAddress, string? primaryUsername, string? primaryPassword,
            bool? skipOptimizations, bool? skipRuntimes, string? fa1LicenseFile,
            bool? acceptEula,
            LogLevel? logLevel, string? logPath) {
            Log.MethodParams(path, temp, port, serviceUsername, Mask(servicePassword), serviceLogLevel, serviceLogPath, agentUsername, Mask(agentPassword), noAuth, certificateFile, Mask(certificatePassword), primaryAddress, primaryUsername, Mask(primaryPassword), skipOptimizations, skipRuntimes, fa1LicenseFile, acceptEula, logLevel, logPath);

            // Same EULA check as InstallPrimary, returning exit code 1.
            if (acceptEula != true) {
                Log.Error(@"YOU MUST ACCEPT THE EULA VIA FLAG /AcceptEula IN ORDER TO INSTALL");
                Log.Error(@"EXTRACT THE EULA VIA EXE COMMAND 'fpa-installer.exe EULA /Path <folder>'");
                return 1;
            }

            if (path != null && path.StartsWith(@"\\")) {
                throw new Exception(@"path cannot start with \\");
            }

            // Agent credentials are required unless noAuth is explicitly true.
            if ((noAuth != true)) {
                if(string.IsNullOrEmpty(agentUsername) || string.IsNullOrEmpty(agentPassword)) {
                    throw new Exception("agentUsername and agentPassword are required");
                }
            }

            var installPath = InstallPath(path);
            temp = TempPath(temp);
            Log.Debug($"installPath : {installPath}");
            Log.Debug($"temp        : {temp}");

            if (string.IsNullOrEmpty(installPath)) {
                throw new ArgumentException("path cannot be null or empty");
            }
            if (string.IsNullOrEmpty(temp)) {
                throw new ArgumentException("temp cannot be null or empty");
            }

            //license file path
            if (string.IsNullOrEmpty(fa1LicenseFile)) {
                // Without a license file argument, a license file of this fixed name beside the
                // executable is used if it exists. Otherwise null is passed on.
                fa1LicenseFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flexapp_one.lic");
                if (!File.Exists(fa1LicenseFile)) {
                    fa1LicenseFile = null;
                }
            }


            var warning = false;
            try {
                // Unlike the primary path, the first uninstall gets installPath together with the
                // primary address and credentials, which reach Agent.Uninstall.
                Log.Info("RUNNING UNINSTALL BEFORE INSTALL");
                //uninstall first
                warning |= Uninstall(installPath, logLevel, logPath, false, primaryAddress, primaryUsername, primaryPassword);
                Log.Info("UNINSTALL BEFORE INSTALL COMPLETED");

                // install (w/ temp folder)
                warning |= Install("Agent", installPath, temp, acceptEula, logLevel, logPath);

                //install services
                ContainerService.Install(installPath);
                // ContainerService is installed before Agent.Install. Uninstall removes it again
                // as one of its first steps.
                Agent.Install(installPath, temp, port,
                    serviceUsername, servicePassword, serviceLogLevel, serviceLogPath,
                    agentUsername, agentPassword,
                    noAuth, certificateFile, certificatePassword,
                    primaryAddress, primaryUsername, primaryPassword,
                    skipOptimizations, skipRuntimes, fa1LicenseFile,
                    logLevel, logPath);

                // start all services
                Agent.Start();

                if (warning) LogWarning();
                // Returns 0 on success, including when only the reboot warning was logged.
                return 0;
            } catch (Exception ex) {
                Log.Error($"error : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                Log.Error("an error occurred during install primary, will now attempt to cleanup/uninstall");
                // Rollback passes the primary address and credentials so Agent.Uninstall receives
                // them here too.
                Uninstall(path, logLevel, logPath, true, primaryAddress, primaryUsername, primaryPassword);
                throw;
            } finally {
                //delete temp files
                try {
                    // Best-effort removal, as in Install.
                    if (Directory.Exists(temp)) Directory.Delete(temp, true);
                } catch { }
            }
        }


        /// <summary>
        /// Example: a null path with ProgramFiles at C:\Program Files gives C:\Program Files\
        /// followed by DefaultFolder. A given %SystemDrive%\fpa becomes C:\fpa after expansion.
        /// </summary>
        private static string InstallPath(string? path) {
            Log.MethodParams(path);

            string result;

            // use passed install path or default path in ProgramFiles
            if (path!=null) result = path;
            else result = Environment.ExpandEnvironmentVariables(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DefaultFolder));
            result = Environment.ExpandEnvironmentVariables(result);

            Log.Debug("   result : " + result);

            return result;
        }

        /// <summary>
        /// Chooses the first folder that exists, in this priority: the path recorded in the
        /// registry, the ProgramFiles default, then the passed path. So a passed path is used only
        /// when both of the others are missing. Null values become an empty string, for which
        /// Directory.Exists is false.
        /// </summary>
        private static string? UninstallPath(string? path) {
            Log.MethodParams(path);

            // search registry for registered install path
            var regUninstallPath = RegistryContent.GetPath(AppName);
            regUninstallPath = Environment.ExpandEnvironmentVariables(regUninstallPath ?? "");
            var regUninstallExists = Directory.Exists(regUninstallPath);

            //start with default install path in %ProgramFiles%
            var defUninstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DefaultFolder);
            defUninstallPath = Environment.ExpandEnvironmentVariables(defUninstallPath);
            var defUninstallExists = Directory.Exists(defUninstallPath);

            //passed path
            path = Environment.ExpandEnvironmentVariables(path ?? "");
            var pathExists = Directory.Exists(path);

            // pick uninstall location
            string? result = null;
            if (regUninstallExists) result = regUninstallPath;
            else if (defUninstallExists) result = defUninstallPath;
            else if (pathExists) result = path;
            result = result == null ? null : Environment.ExpandEnvironmentVariables(result);

            Log.Debug($"   result : {result}");
            return result;
        }

        private static string? TempPath(string? temp) {
            Log.MethodParams(temp);

            // Default is e.g. %temp%\Renvetor Labs\FlexApp Packaging Automation-install, expanded
            // on the next line.
            var result = temp ?? Path.Combine(@"%temp%", DefaultFolder+"-install");
            result = Environment.ExpandEnvironmentVariables(result);

            // Logs the temp path only when it was defaulted or changed by expansion. The result is
            // never null here, but callers still reject an empty one, for example a Temp option
            // given as an empty string.
            if (result != temp) Log.Debug("   temp : " + result);
            Log.Debug("   result : " + result);

            return result;
        }

        /// <summary>
        /// Any non-null secret becomes five asterisks, so its length is hidden; null stays null, so
        /// the log still shows that the value was absent.
        /// </summary>
        private static string? Mask(string? secret) => secret == null ? null : "*****";

        /// <summary>
        /// Swallows the exception and logs its type and message, without a stack trace.
        /// </summary>
        private static void TryWarn(Action action) {
            try { action(); } catch (Exception ex) { Log.Warn($"warning : {ex.GetType().Name} {ex.Message}"); }
        }

        /// <summary>
        /// Shared by Install, InstallPrimary, InstallAgent and Uninstall whenever their warning
        /// flag is set.
        /// </summary>
        private static void LogWarning() {
            Log.Warn("--------------------------------------------------------------------------");
            Log.Warn("UNINSTALLS AND UPGRADES REQUIRE A REBOOT IN ORDER TO BE PROPERLY COMPLETED");
            Log.Warn("--------------------------------------------------------------------------");
        }
    }
}
