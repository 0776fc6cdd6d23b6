/*
 * Sets up a temporary Windows-like host for tests: a fresh temp folder holds a user profile and a
 * temp directory, and the listed environment variables point into it until Dispose puts the saved
 * values back and deletes the folder. Each variable is set both in .NET's view and in the native
 * libc environment, so child processes and native code see the same values.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace fpa.tests
{
    /// <summary>
    /// A Windows host stand-in of the test's own: HOST_STANDIN, %temp% and %userprofile% point into a
    /// new folder while it lives, for the programs, their children and native code alike.
    /// </summary>
    internal sealed class HostStandIn : IDisposable
    {
        /// <summary>
        /// Both case spellings are listed because environment variable names are case-sensitive on
        /// Unix; Set pairs this array with a value array by index.
        /// </summary>
        private static readonly string[] Names = { "HOST_STANDIN", "temp", "TMPDIR", "userprofile", "UserProfile", "ProgramData" };
        /// <summary>
        /// Captured as a field initializer, so the saved values are read before the constructor
        /// changes anything.
        /// </summary>
        private readonly string?[] saved = Array.ConvertAll(Names, Environment.GetEnvironmentVariable);

        public HostStandIn()
        {
            Folder = Directory.CreateTempSubdirectory("fpa-host").FullName;
            Profile = Directory.CreateDirectory(Path.Combine(Folder, "Users", "test")).FullName;
            var temp = Directory.CreateDirectory(Path.Combine(Folder, "temp")).FullName;
            // Values follow the order of Names: HOST_STANDIN gets the root, temp and TMPDIR get
            // the temp folder, both profile spellings get Profile, and ProgramData gets a
            // subfolder path that is not created here.
            Set(new[] { Folder, temp, temp, Profile, Profile, Path.Combine(Folder, "ProgramData") });
        }

        public string Folder { get; }
        public string Profile { get; }

        public void Dispose()
        {
            // Variables are restored before the folder is deleted, so nothing keeps pointing into
            // a removed directory.
            Set(saved);
            Directory.Delete(Folder, true);
        }

        private static void Set(string?[] values)
        {
            for (var i = 0; i < Names.Length; i++)
            {
                // Environment.SetEnvironmentVariable changes only .NET's copy; the libc calls
                // below keep the native environment in step, and a null value removes the variable
                // in both.
                Environment.SetEnvironmentVariable(Names[i], values[i]);
                if (values[i] == null)
                    unsetenv(Names[i]);
                else
                    setenv(Names[i], values[i]!, 1);
            }
        }

        /// <summary>
        /// Bound to libc, so this class only works where libc is available.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);
    }
}
