/*
 * Options for the Extract command: the folder that receives the embedded content.
 */
namespace fpa_installer {
    class ExtractArgs {
        public string? Path { get; set; }
    }
}
