/*
 * Options for Uninstall; the primary address and credentials are passed on to Agent.Uninstall.
 */
using lw.system.reflection;

namespace fpa_installer {
    class UninstallArgs {
        public string? Path { get; set; }
        public string? PrimaryAddress { get; set; }
        public string? PrimaryUsername { get; set; }
        [PrintMask]
        public string? PrimaryPassword { get; set; }
    }
}
