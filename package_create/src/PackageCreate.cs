/*
 * Creates packages from installers. Create fills in defaults, checks connections and files, and
 * wipes the temp staging and installer folders. It then creates and mounts a new disk, runs the
 * installers under capture, and collects the new shortcuts, icons and scripts. After ending the
 * capture and unmounting, it gathers pre-play blocks, writes the package xml, and uploads the
 * package's files to the storage that GetIo picks from the path's scheme. Any failure runs
 * CreateUndo and maps installer timeouts and exit codes to return values. The system restore step
 * in the finally runs on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.AzureStorage;
using garretec.cloud.io.GoogleCloudStorage;
using lw.log;
using lw.system.io;
using lw.system.reflection;
using lw.system.runtime;
using lw.system.validation;
using fpa_model;
using ico;
using lnk;
using cs_client;
using pu_client;
using package_create.Internal;
using Microsoft.Win32;
using Path = System.IO.Path;
using File = System.IO.File;

namespace package_create
{
    public static class PackageCreate
    {
        /// <summary>
        /// Creates a new package in the folder args.Path: a new disk, the installers run under
        /// capture, then the disk, its xml, icon and bundle are uploaded there. Returns the last
        /// installer's exit code, the actual exit code on an unexpected one, and
        /// Program.TimeoutErrorCode on an installer timeout.
        /// </summary>
        public static int Create(PackageCreateArgs args, out PackageXml packageXml)
        {
            Log.MethodParams();
            // Printed before any option is changed, so the log shows the arguments as given.
            args.Print(Log.DebugWriter);
            Validate.IsNotNullOrEmpty(args.Path, "Path");
            Validate.IsNotNullOrEmpty(args.Installer, "Installer");
            Validate.IsNotNullOrEmpty(args.Name, "Name");

            // defaults
            args.Type = args.Type ?? PackageType.VHD;
            // From here on, the options read through .Value below are never null; each one takes
            // its PackageCreateArgs default when it was not given.
            args.SizeGb = args.SizeGb ?? PackageCreateArgs.DefaultSizeGb;
            args.WaitAfterInstallerExitsMs = args.WaitAfterInstallerExitsMs ?? PackageCreateArgs.DefaultWaitAfterInstallerExitsMs;
            args.InstallerTimeoutMs = args.InstallerTimeoutMs ?? PackageCreateArgs.DefaultInstallerTimeoutMs;
            args.InstallerExitCode = args.InstallerExitCode ?? PackageCreateArgs.DefaultInstallerExitCode;
            args.Fixed = args.Fixed ?? PackageCreateArgs.DefaultFixed;
            args.Test = args.Test ?? PackageCreateArgs.DefaultTest;
            args.NoHCCapture = args.NoHCCapture ?? PackageCreateArgs.DefaultNoHCCapture;
            args.NoSystemRestore = args.NoSystemRestore ?? PackageCreateArgs.DefaultNoSystemRestore;
            args.DontCopyInstallerLocal = args.DontCopyInstallerLocal ?? PackageCreateArgs.DefaultDontCopyInstallerLocal;
            args.CopyInstallerFolderLocal = args.CopyInstallerFolderLocal ?? PackageCreateArgs.DefaultCopyInstallerFolderLocal;
            args.NoCallToHome = args.NoCallToHome ?? PackageCreateArgs.DefaultNoCallToHome;
            args.DontCreateFlexAppOne = args.DontCreateFlexAppOne ?? PackageCreateArgs.DefaultDontCreateFlexAppOne;
            args.DontCaptureUserProfileData = args.DontCaptureUserProfileData ?? PackageCreateArgs.DefaultDontCaptureUserProfileData;
            args.DontCapture = args.DontCapture ?? PackageCreateArgs.DefaultDontCapture;

            // On server editions no restore point is used, whatever NoSystemRestore said.
            if (SkipSystemRestore())
            {
                Log.Debug("skipping system restore because of os version, setting NoSystemRestore to true");
                args.NoSystemRestore = true;
            }

            Log.Debug("expanding env vars");
            // Runs before validation and before the connections, so %VAR% in paths, installer
            // arguments and scripts is already resolved when they are used.
            ExpandEnvironmentVariables(args);

            Log.Debug("validating connections");
            // Both connections are disposed when this block ends, after the finally below has run,
            // so they last through the whole creation and upload.
            using (var pathConn = new NetworkConnection("Path", args.Path, args.PathUsername, args.PathPassword))
            using (var installerConn = new NetworkConnection("Installer", args.Installer, args.InstallerUsername, args.InstallerPassword))
            {
                // The server's access is checked before anything is staged.
                PuClient.ValidateAccess("PuAddress", args.PuAddress, args.PuUsername, args.PuPassword);
                GetIo(args.Path, args.PathUsername, args.PathPassword, args.CustomStorageUrl, out var storageDir, out var storageFile);

                Log.Debug("validating files");
                Validate.FileExists(args.Installer, nameof(args.Installer));
                Validate.File(nameof(args.Installer2), args.Installer2);
                Validate.File(nameof(args.Installer3), args.Installer3);
                // For msiexec installers, the .msi named in the arguments is validated too; for
                // any other installer the lookup gives null.
                Validate.File("msiInstaller1", Installer.GetRemoteMsiInstallerFromArgs(args.Installer, args.InstallerArgs));
                Validate.File("msiInstaller2", Installer.GetRemoteMsiInstallerFromArgs(args.Installer2, args.InstallerArgs2));
                Validate.File("msiInstaller3", Installer.GetRemoteMsiInstallerFromArgs(args.Installer3, args.InstallerArgs3));
                Validate.File(nameof(args.PreActivationScript), args.PreActivationScript);
                Validate.File(nameof(args.PostActivationScript), args.PostActivationScript);
                Validate.File(nameof(args.PreDeactivationScript), args.PreDeactivationScript);
                Validate.File(nameof(args.PostDeactivationScript), args.PostDeactivationScript);
                Validate.OptionalFile(nameof(args.PackagesXml), args.PackagesXml);

                // A path to a disk is an extend, never a new package.
                if (args.Path.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase)
                    || args.Path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception($"package path must be to a folder, was {args.Path}");
                }

                // As in Extend, the staging and installer folders are wiped on every run.
                string stagingSubPath = Path.Combine(Path.GetTempPath(), "FpaStaging");
                if (Directory.Exists(stagingSubPath)) { Directory.Delete(stagingSubPath, recursive: true); }
                Directory.CreateDirectory(stagingSubPath);

                string installerTempPath = Path.Combine(Path.GetTempPath(), "FpaInstaller");
                // Installer.Run numbers its copy folders by counting the subfolders here, so an
                // emptied folder gives 1, 2 and 3 on every run.
                if (Directory.Exists(installerTempPath)) { Directory.Delete(installerTempPath, recursive: true); }
                Directory.CreateDirectory(installerTempPath);

                // Sanitized once, so the staging folder, disk, xml and icon names all agree.
                var onlyName = PathUtil.SanitizeFilename(args.Name);
                var vhdFileName = onlyName + ".vhd";
                // files staged in temp, uploaded to args.Path when done
                var stagingPackagePath = Path.Combine(stagingSubPath, onlyName);
                var stagingVhdFile = Path.Combine(stagingPackagePath, vhdFileName);
                var stagingShadowVhdFile = Path.Combine(stagingPackagePath, "shadow-" + vhdFileName);
                var stagingXmlFile = Path.Combine(stagingPackagePath, onlyName + ".package.xml");
                var stagingIcoFile = Path.Combine(stagingPackagePath, onlyName + ".package.ico");
                // For example, the name App gives App.vhd, App.package.xml, App.package.ico and
                // App.vhd.exe.
                var stagingFA1File = Path.Combine(stagingPackagePath, vhdFileName + ".exe");
                // final locations:
                var finalSubPath = args.Path;
                var finalVhdFile = CPath.Combine(finalSubPath, Path.GetFileName(stagingVhdFile));
                var finalXmlFile = CPath.Combine(finalSubPath, Path.GetFileName(stagingXmlFile));
                var finalIcoFile = CPath.Combine(finalSubPath, Path.GetFileName(stagingIcoFile));
                var finalFA1File = CPath.Combine(finalSubPath, Path.GetFileName(stagingFA1File));
                // temp mount location:
                var mountPath = Environment.ExpandEnvironmentVariables(Path.Combine("%temp%", "profileunity", Sha1Hash(stagingVhdFile)));
                // The package folder on the mounted disk: the mount folder plus the sanitized
                // name.
                var packageDir = GeneratePackageDir(mountPath, args.Name);
                // The capture file is kept in the package's Data folder on the disk.
                var cap = Path.Combine(packageDir, "Data", "appinstall.cap");
                Log.Debug("stagingVhdFile : " + stagingVhdFile);
                Log.Debug("finalSubPath   : " + finalSubPath);
                Log.Debug("finalVhdFile   : " + finalVhdFile);
                Log.Debug("mountPath      : " + mountPath);

                // A new package never replaces an existing one; extend that instead.
                if (storageFile.Exists(finalVhdFile)) { throw new ArgumentException($"{nameof(finalVhdFile)}: '{finalVhdFile}' already exists"); }
                // Created only after the existence check, so a rejected package leaves nothing
                // staged except the emptied temp folders.
                Directory.CreateDirectory(stagingPackagePath);

                // Assigned before the try so the out parameter has a value on the error returns
                // too.
                packageXml = null;
                try
                {
                    // The restore point is taken before any installer runs; the finally restores
                    // it on every path.
                    SystemRestoreUtil.Backup(args.NoSystemRestore.Value, "Fpa System Restore Point", args.AltRestoreCmd, args.AltRestoreCmdArgs);

                    if (args.DontCapture == true)
                    {
                        Log.Debug("not capturing, only installing");
                        // Installs without a disk: the copies and temp folders are deleted, the
                        // exit code is returned and nothing is uploaded.
                        var exitCode = RunInstallers(args, installerTempPath, out _, out _);
                        Directory.Delete(stagingPackagePath, true);
                        Directory.Delete(installerTempPath, true);
                        return exitCode;
                    }

                    // A new disk of SizeGb, fixed when Fixed is true, mounted on the mount folder.
                    global::vhd_df.Vhd.Create(stagingVhdFile, args.SizeGb.Value, args.Fixed.Value);
                    global::vhd_df.Vhd.Mount(stagingVhdFile, mountPath);

                    // Shortcuts in the special folders are listed before the installers run, so
                    // FindExcept below can tell which shortcuts are new.
                    var specialFolders = Lnk.DefaultSpecialFolders();
                    var paths = Lnk.Find(specialFolders);

                    CsWinClient.Configure($"{Environment.ExpandEnvironmentVariables("%userprofile%\\*.*")}");
                    // Differential paths are only set when user profile data is captured;
                    // ClearDifferentialPaths removes them after the capture.
                    if (args.DontCaptureUserProfileData == false)
                    {
                        CsWinClient.SetDifferentialPaths();
                    }
                    // The client is restarted after it is configured, before the capture begins.
                    CsWinClient.Stop();
                    CsWinClient.Start();

                    // Capture starts before the installers and ends only after the shortcuts,
                    // icons and scripts below are in place.
                    CsWebClient.BeginCapture(packageDir, args.NoHCCapture);
                    // tempDirs and installerCopyFilePaths line up with the installers that were
                    // run, for the call to home below.
                    var installerExitCode = RunInstallers(args, installerTempPath, out var tempDirs, out var installerCopyFilePaths);

                    // Shortcuts that did not exist before the installers ran are the package's.
                    var newPaths = Lnk.FindExcept(paths, specialFolders) ?? new List<string>();
                    // Each lookup may return null, which becomes an empty list, so a run that adds
                    // no shortcuts still gives a package, with no links and no icon.
                    var links = LnkUtil.ToPackageLink(Lnk.GetAll(newPaths) ?? new List<WinLink>()) ?? new List<PackageLink>();
                    // Empty when there is no new shortcut, and iconBmp then stays empty.
                    var lnkFile = Lnk.PickPrimary(newPaths) ?? "";
                    var iconBmp = new byte[] { };
                    if (!string.IsNullOrEmpty(lnkFile))
                    {
                        iconBmp = Ico.ExtractBmp(lnkFile) ?? new byte[] { };
                        if (args.Test == true)
                        {
                            // In test runs a .bmp of every new shortcut is written to staging, and
                            // the primary one's bmp may replace iconBmp.
                            WriteIcoBmp(stagingPackagePath, newPaths, lnkFile, ref iconBmp);
                        }
                    }
                    if (newPaths.Count > 0)
                    {
                        // The icon resource is only made when there are new shortcuts; the upload
                        // below checks whether it exists.
                        Ico.CreateResourceDll(newPaths, stagingIcoFile);
                    }
                    // Copied into the package folder on the mounted disk while the capture is
                    // still running.
                    Scripts.AddScripts(packageDir, args.PreActivationScript, args.PostActivationScript, args.PreDeactivationScript, args.PostDeactivationScript);
                    CsWebClient.EndCapture();
                    // The capture file is saved into the package's Data folder on the disk.
                    CsWebClient.DownloadCapFile(cap);
                    CsWinClient.ClearDifferentialPaths();
                    // Reverse runs while the disk is still mounted. After the unmount the emptied
                    // mount folder is removed, and GatherPrePlayBlocks creates it again for the
                    // shadow.
                    CsWinClient.Reverse(mountPath);
                    global::vhd_df.Vhd.Unmount(stagingVhdFile, mountPath);
                    Directory.Delete(mountPath);

                    // May be null, and the package is still created.
                    var prePlayBlocks = GatherPrePlayBlocks(stagingShadowVhdFile, stagingVhdFile, mountPath);

                    // Stopped before the xml is built; on failure CreateUndo stops the client as
                    // well.
                    CsWinClient.Stop();
                    packageXml = PackageXmlFactory.New(args.Name, stagingVhdFile, finalVhdFile, args.Installer, args.InstallerArgs, args.InitiatingUsername,
                        args.PathUsername, args.InstallerUsername, args.SizeGb.Value, args.Fixed.Value, iconBmp, args.PackageVersion, links, prePlayBlocks);
                    // The server gives the package its own id; without one, its uuid is its id.
                    packageXml.Id = packageXml.Uuid.ToString();
                    // When a server is given, the xml that PuClient.Add returns is the one saved
                    // and uploaded.
                    if (!string.IsNullOrEmpty(args.PuAddress))
                    {
                        packageXml = PuClient.Add(packageXml, args.PuAddress, args.PuUsername, args.PuPassword);
                    }

                    // The xml is saved and both staged files are checked before any upload begins.
                    PackageXmlSerializer.Save(packageXml, stagingXmlFile);
                    if (!File.Exists(stagingVhdFile)) { throw new FileNotFoundException($"{nameof(stagingVhdFile)}: '{stagingVhdFile}' was not found"); }
                    if (!File.Exists(stagingXmlFile)) { throw new FileNotFoundException($"{nameof(stagingXmlFile)}: '{stagingXmlFile}' was not found"); }

                    if (args.DontCreateFlexAppOne != true)
                    {
                        // The bundle is given the staging folder; only an existing <name>.vhd.exe
                        // there is uploaded.
                        CsWinClient.Bundle(stagingPackagePath, args.FlexAppOneCliOverride, iconBmp);
                    }

                    // Other packages may share the folder, so only this package's files are written.
                    Log.Debug($"Uploading from '{stagingPackagePath}' to '{finalSubPath}'");
                    // The folder is created only when missing, then the xml is uploaded before the
                    // disk.
                    if (!storageDir.Exists(finalSubPath)) { storageDir.CreateDirectory(finalSubPath); }
                    storageFile.Upload(stagingXmlFile, finalXmlFile);
                    storageFile.Upload(stagingVhdFile, finalVhdFile);
                    // The icon and the bundle are optional and are uploaded only when staged.
                    if (File.Exists(stagingIcoFile)) { storageFile.Upload(stagingIcoFile, finalIcoFile); }
                    if (File.Exists(stagingFA1File)) { storageFile.Upload(stagingFA1File, finalFA1File); }
                    if (args.Test == true)
                    {
                        // The shortcuts' .bmp files are left beside the package to show what was captured.
                        foreach (var bmpFile in Directory.GetFiles(stagingPackagePath, "*.bmp")) { storageFile.Upload(bmpFile, CPath.Combine(finalSubPath, Path.GetFileName(bmpFile))); }
                    }

                    if (!string.IsNullOrEmpty(args.PackagesXml))
                    {
                        // Adds this package to the given packages file.
                        PackagesXmlSerializer.Add(packageXml, args.PackagesXml);
                    }

                    if (!string.IsNullOrEmpty(args.PuConfiguration) && !string.IsNullOrEmpty(args.PuAddress))
                    {
                        // no failure, just warn
                        try
                        {
                            // Null package values become empty strings. A failure here only warns,
                            // since the package is already uploaded.
                            PuClient.UpdateConfigWithFlexApp(args.PuConfiguration, args.PuFilter, args.PuDescription, packageXml?.DisplayName ?? "", packageXml?.Id ?? "",
                                args.PuAddress ?? "", args.PuUsername, args.PuPassword);
                        }
                        catch (Exception e)
                        {
                            Log.Warn($"unable to update config with flexapp. {e.GetType().Name} {e.Message}");
                        }
                    }

                    if (!string.IsNullOrEmpty(args.PuAddress))
                    {
                        // One call per installer that ran, in order. The index pairs each copy
                        // folder with its installer's copied path, and both are null for an
                        // installer that ran from its original path.
                        for (var i = 0; i < tempDirs.Length; i++)
                        {
                            Receiver.CallToHome(args.NoCallToHome, tempDirs[i], installerCopyFilePaths[i], args.PuAddress, args.PuUsername, args.PuPassword);
                        }
                    }

                    // The staging and installer copies are removed only after the upload.
                    Directory.Delete(stagingPackagePath, true);
                    Directory.Delete(installerTempPath, true);
                    return installerExitCode;
                }
                catch (Exception e)
                {
                    Log.Error($"error : {e.GetType().Name} {e.Message} {e.StackTrace}");
                    Log.Error($"inner : {e.InnerException?.GetType().Name} {e.InnerException?.Message} {e.InnerException?.StackTrace}");

                    // Undo runs before the exit-code mapping, so every failure path cleans up.
                    CreateUndo(stagingPackagePath, installerTempPath, stagingVhdFile, mountPath);

                    // Installer failures become return codes rather than exceptions. A timeout
                    // gives Program.TimeoutErrorCode; an unexpected exit code is returned as is,
                    // so 5 where 0 was expected returns 5.
                    if (e is InstallerTimeoutException)
                    {
                        return Program.TimeoutErrorCode;
                    }
                    if (e is InstallerExitCodeException exitEx)
                    {
                        return exitEx.ActualExitCode;
                    }
                    // Any other error is rethrown with the machine name in front of its message
                    // and the original as the inner exception.
                    throw new Exception($"{Environment.MachineName} - {e.Message}", e);
                }
                finally
                {
                    // Runs after success, after failure and after the DontCapture return alike.
                    SystemRestoreUtil.Restore(args.NoSystemRestore.Value, "Fpa System Restore Point", 10, args.AltRestoreCmd, args.AltRestoreCmdArgs);
                }
            }
        }

        /// <summary>
        /// The storage of a path: its folders and its files.
        /// </summary>
        public static void GetIo(string path, string username, string password, string customStorageUrl, out IStorageDirectory storageDir, out IStorageFile storageFile)
        {
            // The password is left out of the log.
            Log.MethodParams(path, username, customStorageUrl);
            object storage;
            if (path.StartsWith("s3://", StringComparison.InvariantCultureIgnoreCase))
            {
                var configuration = new S3Configuration();
                // Set only when a custom URL is given; otherwise S3Configuration keeps its own
                // ServiceUrl.
                if (!string.IsNullOrEmpty(customStorageUrl))
                {
                    configuration.ServiceUrl = customStorageUrl;
                }
                // The username IAM takes the SDK's own credentials instead of keys.
                var credential = username == "IAM" ? new NullS3Credential() : new S3Credential { AccessKey = username, SecretKey = password };
                storage = new S3Storage(configuration, credential);
            }
            else if (path.StartsWith("az://", StringComparison.InvariantCultureIgnoreCase))
            {
                // Azure receives the username, password and custom URL as given.
                storage = new AzureBlobStorage(username, password, customStorageUrl);
            }
            else if (path.StartsWith("gs://", StringComparison.InvariantCultureIgnoreCase))
            {
                // The password is the path of the service account's credential file.
                storage = new GcsStorage(password);
            }
            else
            {
                // Any other path, local or UNC, uses the file system.
                storage = new LocalStorage();
            }
            // Each storage class here implements both interfaces, so one object serves as both.
            storageDir = (IStorageDirectory)storage;
            storageFile = (IStorageFile)storage;
            // Local paths are not probed.
            if (CPath.IsCloud(path))
            {
                // A missing bucket or refused credentials fail here, before anything is staged.
                storageDir.Exists(path);
            }
        }

        /// <summary>
        /// The file must exist in the storage.
        /// </summary>
        public static void ValidateFile(IStorageDirectory storageDir, IStorageFile storageFile, string name, string path)
        {
            Log.MethodParams(name, path);
            // An empty path fails before the storage is asked.
            Validate.IsNotNullOrEmpty(path, name);
            if (!storageFile.Exists(path))
            {
                throw new ArgumentException($"{name}: '{path}' does not exist");
            }
        }

        public static string Sha1Hash(string value)
        {
            // Any text gives 40 lowercase hex characters, always the same for the same text, which
            // makes a folder name with no path characters in it.
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        /// <summary>
        /// The package's folder on the disk mounted at mountPath.
        /// </summary>
        public static string GeneratePackageDir(string mountPath, string name)
        {
            // The same sanitized name as the staging folder in Create, under the mount folder.
            return Path.Combine(mountPath, PathUtil.SanitizeFilename(name));
        }

        /// <summary>
        /// Server editions of Windows have no system restore.
        /// </summary>
        public static bool SkipSystemRestore()
        {
            // Opened read-only; a missing key gives null, and then false.
            using var key = Registry.LocalMachine.OpenSubKey(@"software\microsoft\windows nt\currentversion");
            // Only the exact value "Server" skips the restore point; any other value, or none,
            // keeps it.
            return key?.GetValue("InstallationType")?.ToString() == "Server";
        }

        /// <summary>
        /// Leaves each shortcut's icon as a .bmp in the directory; the primary shortcut's becomes
        /// the package's icon.
        /// </summary>
        public static void WriteIcoBmp(string directory, List<string> lnkFiles, string primaryLnkFile, ref byte[] iconBmp)
        {
            Log.MethodParams(directory, primaryLnkFile);
            foreach (var lnkFile in lnkFiles)
            {
                // Shortcuts with no icon are skipped and leave no file.
                var bmp = Ico.ExtractBmp(lnkFile);
                if (bmp == null)
                {
                    continue;
                }
                // Named after the shortcut, so App.lnk becomes App.bmp in the directory.
                File.WriteAllBytes(Path.Combine(directory, Path.GetFileNameWithoutExtension(lnkFile) + ".bmp"), bmp);
                // Compared as exact strings. When the primary shortcut has no icon, iconBmp keeps
                // the value it had.
                if (lnkFile == primaryLnkFile)
                {
                    iconBmp = bmp;
                }
            }
        }

        private static void ExpandEnvironmentVariables(PackageCreateArgs args)
        {
            // Only these fields are expanded. Names not defined in the environment are left as
            // written, so %NOPE%\x stays as it is.
            if (args.Path != null) args.Path = Environment.ExpandEnvironmentVariables(args.Path);
            if (args.Installer != null) args.Installer = Environment.ExpandEnvironmentVariables(args.Installer);
            if (args.Installer2 != null) args.Installer2 = Environment.ExpandEnvironmentVariables(args.Installer2);
            if (args.Installer3 != null) args.Installer3 = Environment.ExpandEnvironmentVariables(args.Installer3);
            if (args.InstallerArgs != null) args.InstallerArgs = Environment.ExpandEnvironmentVariables(args.InstallerArgs);
            if (args.InstallerArgs2 != null) args.InstallerArgs2 = Environment.ExpandEnvironmentVariables(args.InstallerArgs2);
            if (args.InstallerArgs3 != null) args.InstallerArgs3 = Environment.ExpandEnvironmentVariables(args.InstallerArgs3);
            if (args.InstallerFolder != null) args.InstallerFolder = Environment.ExpandEnvironmentVariables(args.InstallerFolder);
            if (args.PreActivationScript != null) args.PreActivationScript = Environment.ExpandEnvironmentVariables(args.PreActivationScript);
            if (args.PostActivationScript != null) args.PostActivationScript = Environment.ExpandEnvironmentVariables(args.PostActivationScript);
            if (args.PreDeactivationScript != null) args.PreDeactivationScript = Environment.ExpandEnvironmentVariables(args.PreDeactivationScript);
            if (args.PostDeactivationScript != null) args.PostDeactivationScript = Environment.ExpandEnvironmentVariables(args.PostDeactivationScript);
            if (args.PackagesXml != null) args.PackagesXml = Environment.ExpandEnvironmentVariables(args.PackagesXml);
        }

        /// <summary>
        /// Runs the given installers in order and returns the last one's exit code, with where each
        /// was copied to.
        /// </summary>
        private static int RunInstallers(PackageCreateArgs args, string installerTempPath, out string[] tempDirs, out string[] installerCopyFilePaths)
        {
            // Empty installer slots are dropped, so the indexes shift: with only Installer and
            // Installer3 given, two runs happen and index 1 is Installer3.
            var installers = new[] { (args.Installer, args.InstallerArgs, args.InstallerExitCode), (args.Installer2, args.InstallerArgs2, args.InstallerExitCode2), (args.Installer3, args.InstallerArgs3, args.InstallerExitCode3) }
                .Where(x => !string.IsNullOrEmpty(x.Item1)).ToArray();
            tempDirs = new string[installers.Length];
            installerCopyFilePaths = new string[installers.Length];
            // The code returned is the last run's; an exception from any run stops the rest.
            var installerExitCode = 0;
            for (var i = 0; i < installers.Length; i++)
            {
                // Each installer has its own expected exit code; the timeout, wait and copy
                // settings are shared.
                installerExitCode = Installer.Run(
                    installerFilePath: installers[i].Item1,
                    installerArgs: installers[i].Item2,
                    expectedExitCode: installers[i].Item3,
                    timeoutMs: args.InstallerTimeoutMs,
                    msAfterExit: args.WaitAfterInstallerExitsMs,
                    dontCopyInstallerLocal: args.DontCopyInstallerLocal.Value,
                    copyInstallerFolderLocal: args.CopyInstallerFolderLocal.Value,
                    installerFolder: args.InstallerFolder,
                    localTempPath: installerTempPath,
                    tempDir: out tempDirs[i],
                    tempFile: out installerCopyFilePaths[i]);
            }
            return installerExitCode;
        }

        /// <summary>
        /// Best effort: the pre-play blocks of the staged disk, through a disk shadow; null when
        /// they cannot be gathered.
        /// </summary>
        private static string GatherPrePlayBlocks(string stagingShadowVhdFile, string stagingVhdFile, string mountPath)
        {
            Log.Debug("beginning gather pre play blocks");
            try
            {
                // Order: shadow the staged disk, mount the shadow, replay and reverse it, gather
                // the blocks, then unmount and remove the shadow and the mount folder.
                CsWebClient.CreateDiskShadow(stagingShadowVhdFile, stagingVhdFile);
                // The first shadow listed gives the hash key; when there is none, an empty key is
                // used.
                var diskShadowHashKey = CsWebClient.GetDiskShadows()?[0].HashKey;
                Directory.CreateDirectory(mountPath);
                global::vhd_df.Vhd.Mount(stagingShadowVhdFile, mountPath);
                CsWinClient.Replay(mountPath);
                CsWinClient.Reverse(mountPath);
                var prePlayBlocks = CsWinClient.GatherCachedBlocksAsString(diskShadowHashKey ?? "");
                Log.Debug("prePlayBlocks     : " + prePlayBlocks?.Ellipsis(300));
                global::vhd_df.Vhd.Unmount(stagingShadowVhdFile, mountPath);
                Directory.Delete(mountPath);
                CsWebClient.DeleteDiskShadow(stagingShadowVhdFile);
                if (File.Exists(stagingShadowVhdFile)) { File.Delete(stagingShadowVhdFile); }
                Log.Debug("finished gathering pre play blocks");
                return prePlayBlocks;
            }
            catch (Exception e)
            {
                // The failure is only warned about. Unmounting and deleting the shadow are each
                // tried with their own failures ignored, and the mount folder and shadow file are
                // not removed here.
                Log.Warn($"error gathering pre play blocks {e.GetType().Name} {e.Message}");
                try { global::vhd_df.Vhd.Unmount(stagingShadowVhdFile, mountPath); } catch { }
                try { CsWebClient.DeleteDiskShadow(stagingShadowVhdFile); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Best effort, as ExtendUndo: each step runs even when one before it fails. What the
        /// installers wrote is taken off the profile again.
        /// </summary>
        private static void CreateUndo(string stagingPackagePath, string installerTempPath, string vhdFile, string mountPath)
        {
            Log.MethodParams(stagingPackagePath, installerTempPath, vhdFile, mountPath);
            // Order matters: the capture ends and the profile is reversed before the client stops,
            // and the disk is unmounted before the mount folder is deleted.
            var steps = new Action[]
            {
                CsWebClient.EndCapture,
                CsWinClient.ClearDifferentialPaths,
                () => CsWinClient.Reverse(mountPath),
                CsWinClient.Stop,
                () => global::vhd_df.Vhd.Unmount(vhdFile, mountPath),
                () => { if (Directory.Exists(stagingPackagePath)) { Directory.Delete(stagingPackagePath, true); } },
                () => { if (Directory.Exists(installerTempPath)) { Directory.Delete(installerTempPath, true); } },
                () => { if (Directory.Exists(mountPath)) { Directory.Delete(mountPath, true); } }
            };
            // Steps for stages that were never reached, such as unmounting a disk that was never
            // mounted, may fail; each failure is logged and the next step still runs.
            foreach (var step in steps)
            {
                try
                {
                    step();
                }
                catch (Exception e)
                {
                    Log.Debug($"undo step failed {e.GetType().Name} {e.Message}");
                }
            }
        }
    }
}
