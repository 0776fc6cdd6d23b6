/*
 * Puts up to four optional activation scripts into the package folder's Scripts folder.
 */
using System.IO;
using lw.log;

namespace package_create.Internal
{
    public static class Scripts
    {
        /// <summary>
        /// Copies the activation scripts that are given into the package folder's Scripts folder,
        /// each named for when it runs.
        /// </summary>
        public static void AddScripts(string packageDir, string preActivationScript, string postActivationScript, string preDeactivationScript, string postDeactivationScript)
        {
            Log.MethodParams(packageDir, preActivationScript, postActivationScript, preDeactivationScript, postDeactivationScript);
            var scripts = new (string Name, string File)[]
            {
                ("PreActivation", preActivationScript),
                ("PostActivation", postActivationScript),
                ("PreDeactivation", preDeactivationScript),
                ("PostDeactivation", postDeactivationScript)
            };
            foreach (var (name, file) in scripts)
            {
                // A script that is not given is skipped, so the Scripts folder is only created
                // when at least one script is given.
                if (string.IsNullOrEmpty(file))
                {
                    continue;
                }
                var scriptsDir = Directory.CreateDirectory(Path.Combine(packageDir, "Scripts")).FullName;
                // The source's extension is kept and any earlier file is overwritten:
                // C:\s\setup.ps1 given as the pre-activation script becomes
                // Scripts\PreActivation.ps1.
                File.Copy(file, Path.Combine(scriptsDir, name + Path.GetExtension(file)), true);
            }
        }
    }
}
