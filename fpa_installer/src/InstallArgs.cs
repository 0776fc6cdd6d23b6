/*
 * Options for the plain Install command, passed on to Installer.Install.
 */
namespace fpa_installer {
    class InstallArgs {
        public string? Path { get; set; }
        public string? Temp { get; set; }
        public bool? AcceptEula { get; set; }
    }
}
