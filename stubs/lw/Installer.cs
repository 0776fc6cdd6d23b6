// Replacement of the maker's lw.system.installer.
#nullable enable

using lw.log;
using System.Diagnostics;

namespace lw.system.installer
{
    public static class Cleanup
    {
        /// <summary>
        /// Removes the folder delayMs after this process has gone on, from a process of its own, so
        /// that a program can remove the folder it runs from.
        /// </summary>
        public static void RunAsync(string appName, string path, int delayMs)
        {
            Log.MethodParams(appName, path, delayMs);
            Process.Start(new ProcessStartInfo("sh", $"-c \"sleep {delayMs / 1000.0:0.###}; rm -rf '{path}'\"") { UseShellExecute = false });
        }
    }
}
