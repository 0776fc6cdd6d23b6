/*
 * Writes the EULA text embedded in the resources to EULA.rtf in a folder, creating the folder
 * first when it is missing.
 */
using lw.log;
using System;
using System.IO;
using fpa_installer.Properties;

namespace fpa_installer {
    public static class Eula {
        public static void Extract(string? path) {
            Log.MethodParams(path);

            // Null means the desktop folder under %userprofile%.
            path ??= "%userprofile%\\desktop";
            path = Environment.ExpandEnvironmentVariables(path);

            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            File.WriteAllText(Path.Combine(path, "EULA.rtf"), Resources.EULA_rtf);
        }
    }
}
