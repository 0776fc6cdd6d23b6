/*
 * Options for the Install Primary command, passed field by field to Installer.InstallPrimary. Each
 * password carries PrintMask, and these are the same values Installer masks before logging.
 * CertificatePassword is bound to the shorter CertPassword name that the help text shows.
 */
using lw.log;
using lw.system.reflection;

namespace fpa_installer {
    class InstallPrimaryArgs {
        public string? Path { get; set; }
        public string? Temp { get; set; }
        public string? ServiceUsername { get; set; }
        [PrintMask]
        public string? ServicePassword { get; set; }
        public LogLevel? ServiceLogLevel { get; set; }
        public string? ServiceLogPath { get; set; }
        public string? Port { get; set; }
        public string? PrimaryUsername { get; set; }
        [PrintMask]
        public string? PrimaryPassword { get; set; }
        public bool? NoAuth { get; set; }
        public string? CertificateFile { get; set; }
        [PrintMask, lw.arg_parser.Arg("CertPassword")]
        public string? CertificatePassword { get; set; }
        public bool? AcceptEula { get; set; }
    }
}
