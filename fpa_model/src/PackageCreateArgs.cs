namespace fpa_model
{
using System;

/// <summary>
/// Wrapper class for 'create package' parameters.
/// </summary>
public class PackageCreateArgs
{
    // ******************************************************************************
    // * New - new required switches
    // ******************************************************************************
    #region new
    /// <summary>Gets or sets the log path.</summary>
    /// <value>The log path.</value>
    public virtual string? LogPath { get; set; }

    /// <summary>Gets or sets the log level.</summary>
    /// <value>The log level.</value>
    public virtual lw.log.LogLevel? LogLevel { get; set; }

    /// <summary>
    /// Gets or sets the new package name.
    /// </summary>
    /// <value>The new package name.</value>
    public virtual string? Name { get; set; }

    /// <summary>
    /// Gets or sets the type of the package, either VHD or VHDX.
    /// </summary>
    /// <value>The package type.</value>
    public virtual PackageType? Type { get; set; }

    /// <summary>
    /// Gets or sets the package path where new package is to be created.
    /// </summary>
    /// <value>The path.</value>
    public virtual string? Path { get; set; }

    /// <summary>
    /// Gets or sets the package path username.
    /// </summary>
    /// <value>The path username.</value>
    [lw.system.security.cryptography.Crypted]
    [lw.system.reflection.PrintMask]
    public virtual string? PathUsername { get; set; }

    /// <summary>
    /// Gets or sets the package path passowrd.
    /// </summary>
    /// <value>The path password.</value>
    [lw.system.security.cryptography.Crypted]
    [lw.system.reflection.PrintMask]
    public virtual string? PathPassword { get; set; }

    /// <summary>
    /// Gets or sets the initiating username.
    /// </summary>
    /// <value>The initiating username.</value>
    public virtual string? InitiatingUsername { get; set; }
    #endregion

    // ******************************************************************************
    // * New - optional switches
    // ******************************************************************************
    #region new
    /// <summary>
    /// Gets or sets the size in GB of the package.
    /// </summary>
    /// <value>The size in GB.</value>
    public virtual int? SizeGb { get; set; }

    /// <summary>
    /// The default size in gb
    /// </summary>
    public const int DefaultSizeGb = 20;

    /// <summary>
    /// Gets or sets a value indicating whether this package is fixed.
    /// </summary>
    /// <value>
    /// <c>true</c> if fixed; otherwise, <c>false</c>.
    /// </value>
    public virtual bool? Fixed { get; set; }

    /// <summary>
    /// The default fixed
    /// </summary>
    public const bool DefaultFixed = false;

    /// <summary>
    /// Gets or sets a value indicating whether this package status is TEST or not.
    /// </summary>
    /// <value>
    ///   <c>true</c> if TEST; otherwise, <c>false</c>.
    /// </value>
    public virtual bool? Test { get; set; }

    /// <summary>
    /// The default test
    /// </summary>
    public const bool DefaultTest = false;

    /// <summary>
    /// Gets or sets the Package Updater address.
    /// </summary>
    public virtual string? PuAddress { get; set; }
    
    /// <summary>
    /// Gets or sets the Package Updater username.
    /// </summary>        
    [lw.system.security.cryptography.Crypted]
    [lw.system.reflection.PrintMask]
    public virtual string? PuUsername { get; set; }

    /// <summary>
    /// Gets or sets the Package Updater password.
    /// </summary>
    [lw.system.security.cryptography.Crypted]
    [lw.system.reflection.PrintMask]
    public virtual string? PuPassword { get; set; }

    /// <summary>
    /// Gets or sets the installer path string.
    /// </summary>
    /// <value>The installer path.</value>
    public virtual string? Installer { get; set; }

    /// <summary>
    /// Gets or sets the installer username.
    /// </summary>
    /// <value>The installer username.</value>
    [lw.system.security.cryptography.Crypted]
    [lw.system.reflection.PrintMask]
    public virtual string? InstallerUsername { get; set; }

    /// <summary>
    /// Gets or sets the installer password.
    /// </summary>
    /// <value>The installer password.</value>
    [lw.system.security.cryptography.Crypted]
    [lw.system.reflection.PrintMask]
    public virtual string? InstallerPassword { get; set; }

    /// <summary>
    /// Gets or sets the installer arguments.
    /// </summary>
    /// <value>The installer arguments.</value>
    public virtual string? InstallerArgs { get; set; }

    /// <summary>
    /// Gets or sets the first installer exit code.
    /// </summary>
    /// <value>The first installer exit code.</value>
    public virtual int? InstallerExitCode { get; set; }

    /// <summary>
    /// The default installer exit code
    /// </summary>
    public const int DefaultInstallerExitCode = 0;

    /// <summary>
    /// Gets or sets the first installer timeout in ms.
    /// </summary>
    /// <value>The first installer timeout in ms.</value>
    public virtual int? InstallerTimeoutMs { get; set; }
        
    /// <summary>
    /// The default fpa new installer timeout ms of: 3,600,000 ms == 1 hour
    /// </summary>
    public static readonly int DefaultInstallerTimeoutMs = 3_600_000;
        
    /// <summary>
    /// Gets or sets a value indicating whether to disable capturing changes to the file system or not.
    /// </summary>
    /// <value>
    ///   <c>true</c> if disabled; otherwise, <c>false</c>.
    /// </value>
    public virtual bool? NoHCCapture { get; set; }

    /// <summary>
    /// The default no hc capture
    /// </summary>
    public const bool DefaultNoHCCapture = false;

    /// <summary>
    /// Gets or sets a value indicating whether the Capture Machine is restored to its previous state before packaging the application layer.
    /// </summary>
    /// <value>
    ///   <c>true</c> if system restore is disabled; otherwise, <c>false</c>.
    /// </value>
    public virtual bool? NoSystemRestore { get; set; }

    /// <summary>
    /// The default no system restore
    /// </summary>
    public const bool DefaultNoSystemRestore = false;

    /// <summary>
    /// Gets or sets the alternative command to restore folders in Advanced mode.
    /// </summary>
    /// <value>The alt restore command.</value>
    public virtual string? AltRestoreCmd { get; set; }

    /// <summary>
    /// Gets or sets the alternative command to restore folders arguments in Advanced mode.
    /// </summary>
    /// <value>The alt restore command arguments.</value>
    public virtual string? AltRestoreCmdArgs { get; set; }

    /// <summary>
    /// Gets or sets the amount of time to wait after the installer exits.
    /// </summary>
    /// <value>The wait after installer exits.</value>
    public virtual int? WaitAfterInstallerExitsMs { get; set; }

    /// <summary>
    /// The default wait after installer exits ms
    /// </summary>
    public const int DefaultWaitAfterInstallerExitsMs = 0;

    /// <summary>
    /// Gets or sets a value indicating whether installer(s) should not be copied local.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the installer should not be copied locally; otherwise, <c>false</c>.
    /// </value>
    public virtual bool? DontCopyInstallerLocal { get; set; }

    /// <summary>
    /// The default don't copy installer locally
    /// </summary>
    public const bool DefaultDontCopyInstallerLocal = false;

    /// <summary>
    /// Gets or sets a value indicating whether to copy the installer's folder locally.
    /// </summary>
    /// <value>
    ///   <c>true</c> if the installer's folder should be copied locally; otherwise, <c>false</c>.
    /// </value>
    public virtual bool? CopyInstallerFolderLocal { get; set; }

    /// <summary>
    /// The default copy installer's folder locall
    /// </summary>
    public const bool DefaultCopyInstallerFolderLocal = false;

    /// <summary>
    /// Gets or sets the installer folder.
    /// </summary>
    /// <value>The installer folder.</value>
    public virtual string? InstallerFolder { get; set; }

    /// <summary>
    /// Gets or sets the second installer path string.
    /// </summary>
    /// <value>The second installer path.</value>
    public virtual string? Installer2 { get; set; }

    /// <summary>
    /// Gets or sets the second installer's arguments.
    /// </summary>
    /// <value>The second installer's arguments.</value>
    public virtual string? InstallerArgs2 { get; set; }

    /// <summary>
    /// Gets or sets the second installer exit code.
    /// </summary>
    /// <value>The second installer exit code.</value>
    public virtual int? InstallerExitCode2 { get; set; }

    /// <summary>
    /// Gets or sets the third installer path string.
    /// </summary>
    /// <value>The third installer path string.</value>
    public virtual string? Installer3 { get; set; }

    /// <summary>
    /// Gets or sets the third installer's arguments.
    /// </summary>
    /// <value>The third installer's arguments.</value>
    public virtual string? InstallerArgs3 { get; set; }

    /// <summary>
    /// Gets or sets the third installer exit code.
    /// </summary>
    /// <value>The third installer exit code.</value>
    public virtual int? InstallerExitCode3 { get; set; }

    /// <summary>
    /// Gets or sets the default pre-activation script.
    /// </summary>
    /// <value>The pre-activation script.</value>
    public virtual string? PreActivationScript { get; set; }

    /// <summary>
    /// Gets or sets the default post-activation script.
    /// </summary>
    /// <value>The post-activation script.</value>
    public virtual string? PostActivationScript { get; set; }

    /// <summary>
    /// Gets or sets the default pre-deactivation script.
    /// </summary>
    /// <value>The pre-deactivation script.</value>
    public virtual string? PreDeactivationScript { get; set; }

    /// <summary>
    /// Gets or sets the default post-deactivation script.
    /// </summary>
    /// <value>The post-deactivation script.</value>
    public virtual string? PostDeactivationScript { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether flexapp package updater is disabled.
    /// </summary>
    /// <value> <c>true</c> if to disable FPU Calls To Home for the package; otherwise, <c>false</c>. </value>
    public virtual bool? NoCallToHome { get; set; }

    /// <summary>
    /// The default fpa no call to home
    /// </summary>
    public const bool DefaultNoCallToHome = false;
    
    /// <summary>
    /// Gets or sets the flexapp package version.
    /// </summary>
    /// <value>The flexapp package version.</value>
    public virtual string? PackageVersion { get; set; }

    /// <summary>
    /// Gets or sets a value indicating dontCreateFlexAppOne property, true to not create the FlexApp One package, false to create the FlexApp One package.
    /// </summary>
    /// <value><c>true</c> if dont create Flex app One; otherwise, <c>false</c>.</value>
    public virtual bool? DontCreateFlexAppOne { get; set; }

    /// <summary>
    /// The default dont create flex App One
    /// </summary>
    public const bool DefaultDontCreateFlexAppOne = false;

    /// <summary>
    /// Gets or sets the flexapp runtime override.
    /// </summary>
    /// <value>The flexapp runtime override.</value>
    public virtual string? FlexAppOneCliOverride { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether we don't capture user profile data property, true = don't capture user profile data, false = capture user profile data.
    /// </summary>
    /// <value><c>true</c> if don't capture user profile data; otherwise, <c>false</c>.</value>
    public virtual bool? DontCaptureUserProfileData { get; set; }

    /// <summary>
    /// The default don't capture also known as 'don't capture ansible user profile data'
    /// </summary>
    public const bool DefaultDontCaptureUserProfileData = false;
    
    /// <summary>
    /// Gets or sets a value indicating dontCapture property.
    /// </summary>
    /// <value><c>true</c> if don't capture; otherwise, <c>false</c>.</value>
    public virtual bool? DontCapture { get; set; }
    /// <summary>
    /// The default don't capture
    /// </summary>
    public const bool DefaultDontCapture = false;

    /// <summary>
    /// Gets or sets the Packages xml file to use in place of scanned database Packages when doing PU Update CAP process
    /// </summary>
    /// <value>Packages xml file.</value>
    public virtual string? PackagesXml { get; set; }

    /// <summary>
    /// Gets or sets the Package Updater Configuration xml file 
    /// used to determine which packages to update (see the filter parameter)
    /// </summary>
    public virtual string? PuConfiguration { get; set; }

    /// <summary>
    /// Gets or sets the package updater filter indicating which packages to package updater in the PU Configuration
    /// </summary>
    public virtual string? PuFilter { get; set; }

    /// <summary>
    /// Gets or sets the package updater task description
    /// </summary>
    public virtual string? PuDescription { get; set; }

        /// <summary>
        /// Gets or sets the custom storage URL used for package updates
        /// </summary>
        public virtual string? CustomStorageUrl { get; set; }
    #endregion
}
}
