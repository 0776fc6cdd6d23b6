/*
 * Extends an existing VHD or VHDX package by running one to three more installers against it while
 * their changes are captured, then writes the updated package back to where it came from. Extend
 * fills defaults, expands environment variables and validates the arguments. It then downloads the
 * package XML, VHD and optional ico into a local staging folder and mounts the VHD. Capture runs
 * around the installers, and afterwards the VHD is unmounted, pre-play block data is gathered from
 * a shadow copy, the XML is updated and the staged files are uploaded over the originals. On
 * failure, ExtendUndo uses TryEat to tear down capture state and the staging copies, and the
 * finally block always pairs the restore-point backup with a restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lw.arg_parser;
using garretec.cloud.io;
using lw.log;
using lw.system.security.principal;
using lw.system.io;
using lw.system.reflection;
using lw.system.runtime;
using lw.system.security.cryptography;
using lw.system.validation;
using fpa_model;
using ico;
using lnk;
using cs_client;
using pu_client;
using package_create.Internal;
using vhd_df;
using Path = System.IO.Path;
using FileStream = System.IO.FileStream;
using File = System.IO.File;

namespace package_create
{
    /// <summary>
    /// All members are static and keep no fields, so every call of Extend works only from its
    /// arguments and the local staging and mount folders it builds.
    /// </summary>
    public static class PackageExtend
    {
        /// <summary>
        /// Returns the exit code of the last installer that ran (Installer3 if given, else
        /// Installer2, else Installer), -1 when DontCapture is true, Program.TimeoutErrorCode on an
        /// InstallerTimeoutException, or the ActualExitCode of an InstallerExitCodeException. Any
        /// other failure is rethrown, wrapped with the machine name. packageXml stays null unless
        /// the XML was loaded before the method returned.
        /// </summary>
        public static int Extend(PackageCreateArgs args, out PackageXml packageXml)
        {
            Log.MethodParams();
            args.Print(Log.DebugWriter);
            Validate.IsNotNullOrEmpty(args.Path, "Path");
            Validate.IsNotNullOrEmpty(args.Installer, "Installer");

            // Only options the caller gave are warned of, before the defaults fill them.
            if (args.Type != null) { Log.Warn($"{nameof(args.Type)} is not supported for this operation, will be ignored"); }
            // Each unsupported option is checked on its own, so a caller who sets two of them gets
            // two warnings.
            if (args.SizeGb != null) { Log.Warn($"{nameof(args.SizeGb)} is not supported for this operation, will be ignored"); }
            if (args.Fixed != null) { Log.Warn($"{nameof(args.Fixed)} is not supported for this operation, will be ignored"); }
            if (args.Test != null) { Log.Warn($"{nameof(args.Test)} is not supported for this operation, will be ignored"); }

            // defaults
            args.Type = args.Type ?? PackageType.VHDx;
            // Every nullable option gets a value here, which is what lets later code read .Value
            // on DontCopyInstallerLocal, CopyInstallerFolderLocal and NoSystemRestore without a
            // null check.
            args.SizeGb = args.SizeGb ?? PackageCreateArgs.DefaultSizeGb;
            args.WaitAfterInstallerExitsMs = args.WaitAfterInstallerExitsMs ?? PackageCreateArgs.DefaultWaitAfterInstallerExitsMs;
            args.InstallerTimeoutMs = args.InstallerTimeoutMs ?? PackageCreateArgs.DefaultInstallerTimeoutMs;
            args.InstallerExitCode = args.InstallerExitCode ?? PackageCreateArgs.DefaultInstallerExitCode;
            args.Fixed = args.Fixed ?? false;
            args.Test = args.Test ?? false;
            args.NoHCCapture = args.NoHCCapture ?? false;
            args.NoSystemRestore = args.NoSystemRestore ?? false;
            args.DontCopyInstallerLocal = args.DontCopyInstallerLocal ?? false;
            args.CopyInstallerFolderLocal = args.CopyInstallerFolderLocal ?? false;
            args.NoCallToHome = args.NoCallToHome ?? false;
            args.DontCreateFlexAppOne = args.DontCreateFlexAppOne ?? false;
            args.DontCaptureUserProfileData = args.DontCaptureUserProfileData ?? false;
            args.DontCapture = args.DontCapture ?? false;

            // This runs after the defaults, so the OS check overrides even an explicit
            // NoSystemRestore of false from the caller.
            if (PackageCreate.SkipSystemRestore()) {
                Log.Debug("skipping system restore because of os version, setting NoSystemRestore to true");
                args.NoSystemRestore = true;
            }

            // check for env vars and expand
            Log.Debug("expanding env vars");
            // Expansion turns a value such as "%TEMP%\setup.exe" into a real path. It must come
            // before the validation below, or the file checks would test the unexpanded text.
            if( args.Path != null )        args.Path = Environment.ExpandEnvironmentVariables(args.Path);
            if( args.Installer != null )   args.Installer = Environment.ExpandEnvironmentVariables(args.Installer);
            if( args.Installer2 != null )  args.Installer2 = Environment.ExpandEnvironmentVariables(args.Installer2);
            if( args.Installer3 != null )  args.Installer3 = Environment.ExpandEnvironmentVariables(args.Installer3);
            if( args.InstallerArgs != null)   args.InstallerArgs = Environment.ExpandEnvironmentVariables(args.InstallerArgs);
            if( args.InstallerArgs2 != null)  args.InstallerArgs2 = Environment.ExpandEnvironmentVariables(args.InstallerArgs2);
            if( args.InstallerArgs3 != null)  args.InstallerArgs3 = Environment.ExpandEnvironmentVariables(args.InstallerArgs3);
            if( args.InstallerFolder != null)  args.InstallerFolder = Environment.ExpandEnvironmentVariables(args.InstallerFolder);
            if( args.PreActivationScript != null )   args.PreActivationScript = Environment.ExpandEnvironmentVariables(args.PreActivationScript);
            if( args.PostActivationScript != null )  args.PostActivationScript = Environment.ExpandEnvironmentVariables(args.PostActivationScript);
            if( args.PreDeactivationScript != null ) args.PreDeactivationScript = Environment.ExpandEnvironmentVariables(args.PreDeactivationScript);
            if( args.PostDeactivationScript != null )args.PostDeactivationScript = Environment.ExpandEnvironmentVariables(args.PostDeactivationScript);
            if( args.PackagesXml != null )         args.PackagesXml = Environment.ExpandEnvironmentVariables(args.PackagesXml);

            // validation
            Log.Debug("validating connections");
            // Both connections stay open for the rest of the method, including the finally block,
            // and are disposed only after the restore has run.
            using (var pathConn = new NetworkConnection("Path", args.Path, args.PathUsername, args.PathPassword))
            using (var installerConn = new NetworkConnection("Installer", args.Installer, args.InstallerUsername, args.InstallerPassword))
            {
                // Access to the PuAddress service is checked before any local folder is touched,
                // so a bad address or credential fails with nothing to clean up.
                PuClient.ValidateAccess("PuAddress", args.PuAddress, args.PuUsername, args.PuPassword);
                // storageDir and storageFile handle every read and write at the final package
                // location, which may be a custom storage URL. Staging files use plain System.IO
                // instead.
                PackageCreate.GetIo(args.Path, args.PathUsername, args.PathPassword, args.CustomStorageUrl, out var storageDir, out var storageFile);
                PackageCreate.ValidateFile(storageDir, storageFile, "Path", args.Path);
                
                Log.Debug("validating files");
                Validate.File(nameof(args.Installer), args.Installer);
                Validate.File(nameof(args.Installer2), args.Installer2);
                Validate.File(nameof(args.Installer3), args.Installer3);
                var msiInstaller1 = Installer.GetRemoteMsiInstallerFromArgs(args.Installer, args.InstallerArgs);
                var msiInstaller2 = Installer.GetRemoteMsiInstallerFromArgs(args.Installer2, args.InstallerArgs2);
                var msiInstaller3 = Installer.GetRemoteMsiInstallerFromArgs(args.Installer3, args.InstallerArgs3);
                Validate.File(nameof(msiInstaller1), msiInstaller1);
                Validate.File(nameof(msiInstaller2), msiInstaller2);
                Validate.File(nameof(msiInstaller3), msiInstaller3);
                Validate.File(nameof(args.PreActivationScript), args.PreActivationScript);
                Validate.File(nameof(args.PostActivationScript), args.PostActivationScript);
                Validate.File(nameof(args.PreDeactivationScript), args.PreDeactivationScript);
                Validate.File(nameof(args.PostDeactivationScript), args.PostDeactivationScript);
                Validate.OptionalFile(nameof(args.PackagesXml), args.PackagesXml);

                // The test ignores case, so "App.VHDX" passes, but "App.vhdx.bak" is rejected.
                if (!args.Path.EndsWith(".vhd", StringComparison.InvariantCultureIgnoreCase)
                    && !args.Path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new Exception($"package path must be to a {PackageType.VHD} or {PackageType.VHDx}, was {args.Path}");
                }

                // validate
                Validate.FileExists(args.Path, nameof(args.Path));
                Validate.FileExists(args.Installer, nameof(args.Installer));

                // The staging and installer temp folders are fixed names under the temp directory,
                // and both are wiped and recreated on every run. Anything left there by an earlier
                // run is lost.
                string stagingSubPath = Path.Combine(Path.GetTempPath(), "FpaStaging");
                if (Directory.Exists(stagingSubPath)) { Directory.Delete(stagingSubPath, recursive: true); }
                Directory.CreateDirectory(stagingSubPath);

                string installerTempPath = Path.Combine(Path.GetTempPath(), "FpaInstaller");
                if (Directory.Exists(installerTempPath)) { Directory.Delete(installerTempPath, recursive: true); }
                Directory.CreateDirectory(installerTempPath);

                // For a path of X:\pkgs\App.vhdx, staging is %TEMP%\FpaStaging\App\ holding
                // App.vhdx, shadow-App.vhdx, App.package.xml, App.package.ico and App.vhdx.exe.
                // The final files go to X:\pkgs\ under the same names, except that the shadow file
                // is never uploaded.
                var vhdFileName = Path.GetFileName(args.Path);
                var onlyName = Path.GetFileNameWithoutExtension(args.Path);
                // files staged in temp, reverts to args when done
                var stagingPackagePath = Path.Combine(stagingSubPath, onlyName);
                // if mounted, this should be accessible
                var stagingVhdFile = Path.Combine(stagingPackagePath, vhdFileName);
                // files staged in temp, upload to args.Path when done
                var stagingShadowVhdFile = CPath.Combine(stagingPackagePath, "shadow-" + vhdFileName);
                var stagingXmlFile = Path.Combine(stagingPackagePath, onlyName + ".package.xml");
                var stagingIcoFile = Path.Combine(stagingPackagePath, onlyName + ".package.ico");
                var stagingFA1File = CPath.Combine(stagingPackagePath, vhdFileName + ".exe");
                // final locations:
                var finalSubPath = Path.GetDirectoryName(args.Path);
                var finalVhdFile = Path.Combine(finalSubPath, Path.GetFileName(stagingVhdFile));
                var finalXmlFile = Path.Combine(finalSubPath, Path.GetFileName(stagingXmlFile));
                var finalIcoFile = Path.Combine(finalSubPath, Path.GetFileName(stagingIcoFile));
                var finalFA1File = CPath.Combine(finalSubPath, CPath.GetFileName(stagingFA1File));
                // temp mount location:
                var mountPath = Path.Combine("%temp%", "profileunity");
                // The mount folder name is derived from the staging VHD path through
                // PackageCreate.Sha1Hash, so different packages get different mount folders under
                // the temp directory.
                mountPath = Path.Combine(mountPath, PackageCreate.Sha1Hash(stagingVhdFile));
                mountPath = Environment.ExpandEnvironmentVariables(mountPath);
                // packageDir lies inside mountPath, so the Data\appinstall.cap path points into
                // the mounted VHD and is only reachable while it is mounted.
                var packageDir = PackageCreate.GeneratePackageDir(mountPath, args.Name ?? "app");
                var cap = Path.Combine(Path.Combine(packageDir, "Data"), "appinstall.cap");
                Log.Debug("stagingVhdFile       : " + stagingVhdFile);
                Log.Debug("stagingShadowVhdFile : " + stagingShadowVhdFile);
                Log.Debug("stagingXmlFile : " + stagingXmlFile);
                Log.Debug("stagingIcoFile : " + stagingIcoFile);
                Log.Debug("stagingFA1File : " + stagingFA1File);
                Log.Debug("finalSubPath   : " + finalSubPath);
                Log.Debug("finalVhdFile   : " + finalVhdFile);
                Log.Debug("finalXmlFile   : " + finalXmlFile);
                Log.Debug("finalIcoFile   : " + finalIcoFile);
                Log.Debug("finalFA1File   : " + finalFA1File);
                Log.Debug("mountPath      : " + mountPath);

                // An extend needs both the VHD and its package XML already at the destination. The
                // ico is optional and is checked later.
                if (!storageFile.Exists(finalVhdFile)) { throw new ArgumentException($"{nameof(finalVhdFile)}: '{finalVhdFile}' does not exist"); }
                if (!storageFile.Exists(finalXmlFile)) { throw new ArgumentException($"{nameof(finalXmlFile)}: '{finalXmlFile}' does not exist"); }
                if (global::System.IO.File.Exists(stagingVhdFile)) { throw new ArgumentException($"{nameof(stagingVhdFile)}: '{stagingVhdFile}' already exists"); }
                if (global::System.IO.File.Exists(stagingShadowVhdFile)) { throw new ArgumentException($"{nameof(stagingShadowVhdFile)}: '{stagingShadowVhdFile}' already exists"); }
                if (global::System.IO.File.Exists(stagingXmlFile)) { throw new ArgumentException($"{nameof(stagingXmlFile)}: '{stagingXmlFile}' already exists"); }
                if (global::System.IO.File.Exists(stagingIcoFile)) { throw new ArgumentException($"{nameof(stagingIcoFile)}: '{stagingIcoFile}' already exists"); }
                if (!global::System.IO.File.Exists(args.Installer)) { throw new ArgumentException($"installer: '{args.Installer}' does not exist"); }
                if (!Directory.Exists(stagingPackagePath)) { Directory.CreateDirectory(stagingPackagePath); }

                // packageXml is assigned before the try block because it is an out parameter and
                // the catch block can return before the XML is loaded.
                packageXml = null;
                try
                {

                    #region beginning

                    // The return happens inside the try, so the finally block still runs
                    // SystemRestoreUtil.Restore even though no backup was made yet.
                    if (args.DontCapture == true)
                    {
                        Log.Warn("package extend does not support DontCapture true");
                        return -1;
                    }
                    
                    // The backup uses the same restore point name that the finally block passes to
                    // Restore.
                    SystemRestoreUtil.Backup(args.NoSystemRestore.Value, "Fpa System Restore Point", args.AltRestoreCmd, args.AltRestoreCmdArgs);

                    Log.Debug("copying package files to staging...");
                    // The XML is downloaded first. The later load, update and save all work on
                    // this staging copy, never on the remote file.
                    storageFile.Download(finalXmlFile, stagingXmlFile);
                    storageFile.Download(finalVhdFile, stagingVhdFile);
                    
                    // When the package has no ico, nothing is staged here, and later
                    // stagingIcoFile exists only if new shortcuts produce one.
                    if (storageFile.Exists(finalIcoFile))
                    {
                        storageFile.Download(finalIcoFile, stagingIcoFile);
                    }

                    // Mounting has to come before GeneratePackageDir's folder is used, because
                    // packageDir and the .cap path sit inside mountPath.
                    global::vhd_df.Vhd.Mount(stagingVhdFile, mountPath);

                    // These shortcut paths are a snapshot taken before any installer runs.
                    // FindExcept later compares against it to find only the shortcuts the
                    // installers added.
                    var specialFolders = Lnk.DefaultSpecialFolders();
                    var paths = Lnk.Find(specialFolders);
                    
                    // The capture client is configured with the expanded user profile pattern, for
                    // example C:\Users\name\*.*. Differential paths are set only when user profile
                    // data is to be captured.
                    cs_client.CsWinClient.Configure($"{Environment.ExpandEnvironmentVariables("%userprofile%\\*.*")}");
                    if (args.DontCaptureUserProfileData == false)
                    {
                        CsWinClient.SetDifferentialPaths();
                    }
                    // The client is stopped and started again so that Replay and the capture that
                    // follows run on a fresh client.
                    CsWinClient.Stop();
                    CsWinClient.Start();
                    CsWinClient.Replay(mountPath);
                    
                    // Capture begins only after Replay of the mounted package and ends after the
                    // scripts are added. The installers and scripts therefore fall inside one
                    // capture.
                    CsWebClient.BeginCapture(packageDir, args.NoHCCapture);
                    var installerExitCode = Installer.Run(
                        installerFilePath: args.Installer!,
                        installerArgs: args.InstallerArgs!,
                        expectedExitCode: args.InstallerExitCode,
                        timeoutMs: args.InstallerTimeoutMs,
                        msAfterExit: args.WaitAfterInstallerExitsMs,
                        dontCopyInstallerLocal: args.DontCopyInstallerLocal.Value,
                        copyInstallerFolderLocal: args.CopyInstallerFolderLocal.Value,
                        installerFolder: args.InstallerFolder,
                        localTempPath: installerTempPath,
                        tempDir: out string tempDir,
                        tempFile: out string installerCopyFilePath);
                    // The second and third installers run only when their path is non-empty. Each
                    // new run overwrites installerExitCode, and each keeps its own temp outputs
                    // for CallToHome later.
                    string tempDir2 = null;
                    string installerCopyFilePath2 = null;
                    if (!string.IsNullOrEmpty(args.Installer2))
                    {
                        installerExitCode = Installer.Run(
                            installerFilePath: args.Installer2,
                            installerArgs: args.InstallerArgs2,
                            expectedExitCode: args.InstallerExitCode2,
                            timeoutMs: args.InstallerTimeoutMs,
                            msAfterExit: args.WaitAfterInstallerExitsMs,
                            dontCopyInstallerLocal: args.DontCopyInstallerLocal.Value,
                            copyInstallerFolderLocal: args.CopyInstallerFolderLocal.Value,
                            installerFolder: args.InstallerFolder,
                            localTempPath: installerTempPath,
                            tempDir: out tempDir2,
                            tempFile: out installerCopyFilePath2);
                    }
                    string tempDir3 = null;
                    string installerCopyFilePath3 = null;
                    if (!string.IsNullOrEmpty(args.Installer3))
                    {
                        installerExitCode = Installer.Run(
                            installerFilePath: args.Installer3,
                            installerArgs: args.InstallerArgs3,
                            expectedExitCode: args.InstallerExitCode3,
                            timeoutMs: args.InstallerTimeoutMs,
                            msAfterExit: args.WaitAfterInstallerExitsMs,
                            dontCopyInstallerLocal: args.DontCopyInstallerLocal.Value,
                            copyInstallerFolderLocal: args.CopyInstallerFolderLocal.Value,
                            installerFolder: args.InstallerFolder,
                            localTempPath: installerTempPath,
                            tempDir: out tempDir3,
                            tempFile: out installerCopyFilePath3);
                    }
                    
                    // Each lookup falls back to an empty list or an empty string, so a package
                    // with no new shortcuts, such as a command line tool, still gets through with
                    // no icon and no links.
                    var newPaths = Lnk.FindExcept(paths, specialFolders) ?? new List<string>();
                    var links = LnkUtil.ToPackageLink(Lnk.GetAll(newPaths) ?? new List<WinLink>()) ?? new List<PackageLink>();
                    var lnkFile = Lnk.PickPrimary(newPaths) ?? "";
                    // iconBmp stays an empty array when no primary shortcut is found. In Test mode
                    // WriteIcoBmp receives it by ref and may replace it.
                    var iconBmp = new byte[] { };
                    if (!string.IsNullOrEmpty(lnkFile))
                    {
                        iconBmp = Ico.ExtractBmp(lnkFile) ?? new byte[] { };
                        if (args.Test == true)
                        {
                            PackageCreate.WriteIcoBmp(stagingPackagePath, newPaths, lnkFile, ref iconBmp);
                        }
                    }
                    // the package ico is just a repackage of the captured icos
                    // if there are no icos found (command line package), don't create a package ico
                    if (newPaths.Count > 0)
                    {
                        // When newPaths is empty, this step is skipped and any ico downloaded from
                        // the package stays in staging, so it is uploaded again unchanged.
                        Ico.CreateResourceDll(newPaths, stagingIcoFile);
                    }
                    Scripts.AddScripts(packageDir, args.PreActivationScript, args.PostActivationScript, args.PreDeactivationScript, args.PostDeactivationScript);
                    // The capture has to end and its .cap file has to be written into the
                    // package's Data folder before Reverse and Unmount, because that folder lives
                    // on the mounted VHD.
                    CsWebClient.EndCapture();
                    CsWebClient.DownloadCapFile(cap);
                    CsWinClient.ClearDifferentialPaths();
                    CsWinClient.Reverse(mountPath);
                    global::vhd_df.Vhd.Unmount(stagingVhdFile, mountPath);
                    // The mount folder is removed after unmounting and is recreated below if the
                    // shadow step needs it.
                    Directory.Delete(mountPath);
                    
                    // get the gather string
                    Log.Debug("beginning gather pre play blocks");
                    string prePlayBlocks = null;
                    // The pre-play gather is best effort. On any failure it logs a warning, tries
                    // to unmount and delete the shadow, and leaves prePlayBlocks null for the XML
                    // update.
                    try
                    {
                        CsWebClient.CreateDiskShadow(stagingShadowVhdFile, stagingVhdFile);
                        // When GetDiskShadows returns null, the hash key is null and "" is passed
                        // to the gather. An empty list instead throws on [0], which sends control
                        // to the catch below.
                        var diskShadowHashKey = CsWebClient.GetDiskShadows()?[0].HashKey;
                        Log.Debug("diskShadowHashKey : " + diskShadowHashKey);
                        // The folder was deleted after the first unmount, so it has to exist again
                        // before the shadow VHD can be mounted at the same path.
                        if (!Directory.Exists(mountPath))
                        {
                            Directory.CreateDirectory(mountPath);
                        }
                        global::vhd_df.Vhd.Mount(stagingShadowVhdFile, mountPath);
                        CsWinClient.Replay(mountPath);
                        CsWinClient.Reverse(mountPath);
                        prePlayBlocks = CsWinClient.GatherCachedBlocksAsString(diskShadowHashKey ?? "");
                        Log.Debug("prePlayBlocks     : " + prePlayBlocks?.Ellipsis(300));
                        global::vhd_df.Vhd.Unmount(stagingShadowVhdFile, mountPath);
                        Directory.Delete(mountPath);
                        CsWebClient.DeleteDiskShadow(stagingShadowVhdFile);
                        if (File.Exists(stagingShadowVhdFile)) { File.Delete(stagingShadowVhdFile); }
                        Log.Debug("finished gathering pre play blocks");
                    }
                    catch (Exception e)
                    {
                        // Only the shadow is cleaned up here. The main staging VHD was already
                        // unmounted before this try began.
                        Log.Warn($"error gathering pre play blocks {e.GetType().Name} {e.Message}");
                        TryEat(() => global::vhd_df.Vhd.Unmount(stagingShadowVhdFile, mountPath));
                        TryEat(() => CsWebClient.DeleteDiskShadow(stagingShadowVhdFile));
                    }

                    // The capture client is stopped after both mount passes, since the shadow pass
                    // still needed Replay and Reverse.
                    CsWinClient.Stop();
                    packageXml = PackageXmlSerializer.Load(stagingXmlFile);
                    // The XML loaded from staging is updated in memory with the first installer's
                    // path and arguments, the icon bitmap, links and pre-play blocks. Installer2
                    // and Installer3 are not passed in.
                    PackageXmlFactory.Update(packageXml, stagingVhdFile, args.Installer, args.InstallerArgs, args.InitiatingUsername, args.PathUsername, args.InstallerUsername
                        , args.PackageVersion, iconBmp, links, prePlayBlocks);
                    // When a PuAddress is given, the object PuClient.Add returns replaces
                    // packageXml, and that returned object is what gets saved and used for the
                    // config update.
                    if (!string.IsNullOrEmpty(args.PuAddress))
                    {
                        packageXml = PuClient.Add(packageXml, args.PuAddress, args.PuUsername, args.PuPassword);
                    }

                    // The XML is saved before the existence checks and before Bundle, so both the
                    // checks and the bundle see the updated file.
                    PackageXmlSerializer.Save(packageXml, stagingXmlFile);
                    if (!global::System.IO.File.Exists(stagingVhdFile)) { throw new FileNotFoundException($"{nameof(stagingVhdFile)}: '{stagingVhdFile}' was not found"); }
                    if (!global::System.IO.File.Exists(stagingXmlFile)) { throw new FileNotFoundException($"{nameof(stagingXmlFile)}: '{stagingXmlFile}' was not found"); }
                    
                    // When DontCreateFlexAppOne is true, no .exe is produced in staging and the
                    // upload of stagingFA1File below is skipped.
                    if (args.DontCreateFlexAppOne != true)
                    {
                        CsWinClient.Bundle(stagingPackagePath, args.FlexAppOneCliOverride, iconBmp);
                    }

                    Log.Debug($"Uploading from '{stagingPackagePath}' to '{finalSubPath}'");
                    // The destination folder keeps its other packages: the uploads below
                    // overwrite this package's own files.
                    storageDir.CreateDirectory(finalSubPath);
                    // The XML is uploaded before the VHD. The ico and .exe are uploaded only if
                    // staging holds them.
                    storageFile.Upload(stagingXmlFile, finalXmlFile);
                    storageFile.Upload(stagingVhdFile, finalVhdFile);
                    if (File.Exists(stagingIcoFile)) { storageFile.Upload(stagingIcoFile, finalIcoFile); }
                    if (File.Exists(stagingFA1File)) { storageFile.Upload(stagingFA1File, finalFA1File); }
                    
                    // The config update runs only when both PuConfiguration and PuAddress are set,
                    // after the upload, and a failure here does not fail the extend.
                    if (!string.IsNullOrEmpty(args.PuConfiguration) && !string.IsNullOrEmpty(args.PuAddress))
                    {
                        // no failure, just warn
                        try
                        {
                            PuClient.UpdateConfigWithFlexApp(args.PuConfiguration, args.PuFilter, args.PuDescription, packageXml?.DisplayName ?? "", packageXml?.Id ?? "", 
                                args.PuAddress ?? "", args.PuUsername, args.PuPassword);
                        }
                        catch (Exception e)
                        {
                            Log.Warn($"unable to update config with flexapp. {e.GetType().Name} {e.Message}");
                        }
                    }
                    
                    
                    // CallToHome is called once for each installer slot. Slots whose installer did
                    // not run pass null temp paths.
                    if (!string.IsNullOrEmpty(args.PuAddress))
                    {
                        Receiver.CallToHome(args.NoCallToHome, tempDir, installerCopyFilePath, args.PuAddress, args.PuUsername, args.PuPassword);
                        Receiver.CallToHome(args.NoCallToHome, tempDir2, installerCopyFilePath2, args.PuAddress, args.PuUsername, args.PuPassword);
                        Receiver.CallToHome(args.NoCallToHome, tempDir3, installerCopyFilePath3, args.PuAddress, args.PuUsername, args.PuPassword);
                    }
                    
                    // The staging and installer temp folders are removed only on success. On
                    // failure ExtendUndo removes them.
                    Directory.Delete(stagingPackagePath, true);
                    Directory.Delete(installerTempPath, true);
                    // On success this is the last installer's exit code, even if an earlier
                    // installer returned something different.
                    return installerExitCode;
                    
                    #endregion

                }
                catch (Exception e)
                {
                    Log.Error($"---------------------------------------------------------------------------------------------------");
                    Log.Error($"--------------------------------------- ERROR -----------------------------------------------------");
                    Log.Error($"---------------------------------------------------------------------------------------------------");
                    Log.Error($"error : {e.GetType().Name} {e.Message} {e.StackTrace}");
                    Log.Error($"inner : {e.InnerException?.GetType().Name} {e.InnerException?.Message} {e.InnerException?.StackTrace}");
                    
                    // UNDO these changes
                    ExtendUndo(stagingPackagePath, installerTempPath, stagingVhdFile, stagingXmlFile, stagingIcoFile, finalSubPath, mountPath);
                    
                    // Undo has already run, so a timeout or a wrong exit code becomes a return
                    // value. Any other exception is rethrown with the machine name added.
                    if (e is InstallerTimeoutException)
                    {
                        return Program.TimeoutErrorCode;
                    }
                    else if (e is InstallerExitCodeException exitEx)
                    {
                        return exitEx.ActualExitCode;
                    }
                    else
                    {
                        throw new Exception($"{Environment.MachineName} - {e.Message}", e);
                    }
                }
                finally
                {
                    // This runs on every exit from the try, including the -1 return, with the same
                    // restore point name as the backup.
                    SystemRestoreUtil.Restore(args.NoSystemRestore.Value, "Fpa System Restore Point", 10, args.AltRestoreCmd, args.AltRestoreCmdArgs);
                }
            }
        }

        /// <summary>
        /// Only the capture state, the mount and the local staging copies are torn down. The
        /// parameters name staging files, and no call here writes to the final location. Capture is
        /// ended and reversed before the VHD is unmounted and deleted, the same order as the
        /// success path.
        /// </summary>
        private static void ExtendUndo(string stagingPackagePath, string installerTempPath, string vhdFile, string xmlFile, string icoFile, string finalSubPath, string mountPath)
        {
            Log.MethodParams(stagingPackagePath, installerTempPath, vhdFile, xmlFile, icoFile, finalSubPath, mountPath);
            // Each step is wrapped separately, so a step that fails because the main flow never
            // reached it, such as EndCapture before BeginCapture, does not stop the cleanup that
            // follows.
            TryEat(CsWebClient.EndCapture);
            TryEat(() => CsWinClient.ClearDifferentialPaths());
            TryEat(() => CsWinClient.Reverse(mountPath));
            TryEat(CsWinClient.Stop);
            TryEat(() => Ico.Delete(icoFile));
            TryEat(() => PackageXmlSerializer.Delete(xmlFile));
            TryEat(() => global::vhd_df.Vhd.Unmount(vhdFile, mountPath));
            TryEat(() => global::vhd_df.Vhd.Delete(vhdFile));
            TryEat(() => { if (Directory.Exists(stagingPackagePath)) { Directory.Delete(stagingPackagePath, true); } });
            TryEat(() => { if (Directory.Exists(installerTempPath)) { Directory.Delete(installerTempPath, true); } });
            TryEat(() => { if (Directory.Exists(mountPath)) { Directory.Delete(mountPath, true); } });
        }

        /// <summary>
        /// Runs action and discards any exception it throws, of any type, so callers can chain
        /// cleanup steps that may or may not apply.
        /// </summary>
        private static void TryEat(Action action)
        {
            try
            {
                action();
            }
            catch
            {
                // eat
            }
        }
    }        
}
