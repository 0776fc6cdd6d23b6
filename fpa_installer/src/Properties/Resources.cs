using System.IO;

namespace fpa_installer.Properties {
    /// <summary>
    /// The installer's resources, embedded in its assembly.
    /// </summary>
    internal static class Resources {
        /// <summary>
        /// The End-User License Agreement, an RTF document.
        /// </summary>
        internal static string EULA_rtf => Read("fpa_installer.Properties.EULA.rtf");

        private static string Read(string name) {
            using var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream(name)!);
            return reader.ReadToEnd();
        }
    }
}
