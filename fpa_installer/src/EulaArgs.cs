/*
 * Options for the Eula command: the folder that receives EULA.rtf.
 */
namespace fpa_installer {
    class EulaArgs {
        public string? Path { get; set; }
    }
}
