/*
 * Runs an end-to-end self test of the tool in the same process by calling Program.Main three
 * times, with Help, Package and ArgFile arguments. Each call must return 0, and the expected files
 * must appear in a test folder. The package step runs a sample installer, so afterwards the test
 * runs the same executable with an uninstall argument. A flag that starts out true lets the
 * finally block detect any failure. It then retries the uninstall and the folder removal without
 * letting their own errors replace the original exception.
 */
using lw.log;
using lw.system.console_app;
using System;
using System.Diagnostics;
using System.IO;

namespace package_create
{
    public static class Test
    {
        public static void Run(
            string testFolder,
            string puAddress,
            string puUsername,
            string puPassword,
            bool noTestCleanup)
        {
            // The password is masked only when it has a value; a null or empty one is logged as it
            // is.
            Log.MethodParams(testFolder, puAddress, puUsername, string.IsNullOrEmpty(puPassword) ? puPassword : "***", noTestCleanup);

            // Each empty setting gets a local default. The folder may contain environment
            // variables, which are expanded next, so the default resolves to a folder on the
            // current user's Desktop.
            if (string.IsNullOrEmpty(testFolder))
            {
                testFolder = @"%UserProfile%\Desktop\package-create-test";
            }
            testFolder = Environment.ExpandEnvironmentVariables(testFolder);
            if (string.IsNullOrEmpty(puAddress))
            {
                puAddress = "http://localhost:9073";
            }
            if (string.IsNullOrEmpty(puUsername))
            {
                puUsername = "test";
            }
            if (string.IsNullOrEmpty(puPassword))
            {
                puPassword = "correct";
            }

            string packageName = "test1";
            string installer = "sample-installer.exe";
            string installerArgs = "install";
            string uninstallerArgs = "uninstall";
            var vhdFile = Path.Combine(testFolder, packageName + ".vhd");
            var xmlFile = Path.Combine(testFolder, packageName + ".package.xml");
            var icoFile = Path.Combine(testFolder, packageName + ".package.ico");
            var argFile = Path.Combine(testFolder, "package-create.args.json");

            // This stays true until the last step of the try block, so any assertion failure or
            // exception leaves it set and makes the finally block clean up.
            bool errorsOccurred = true;
            try
            {
                // Run with 'Help'
                var logLevel = Log.LogLevel;
                // The current log level and path are passed on to each nested Main call, so their
                // output goes to the same place as this run.
                var logPath = Log.LogPath;
                // Removing any earlier folder ensures the File.Exists checks below can only see
                // files from this run.
                if (Directory.Exists(testFolder))
                {
                    Directory.Delete(testFolder, true);
                }
                // test running with help
                var returnCode = Program.Main(new string[]
                {
                    "help",
                    "/loglevel", $"{logLevel}",
                    "/logpath", $"\"{logPath}\""
                });
                AssertAreEqual(0, returnCode);
                // test running with package
                returnCode = Program.Main(new string[]
                {
                    "package",
                    "/name", $"\"{packageName}\"",
                    "/type", "vhd",
                    "/path", "\"" + testFolder + "\"",
                    "/installer", "\"" + installer + "\"",
                    "/loglevel", $"{logLevel}",
                    "/logpath", $"\"{logPath}\"",
                    "/puaddress", $"\"{puAddress}\"",
                    "/puusername", $"\"{puUsername}\"",
                    "/pupassword", $"\"{puPassword}\"",
                    "/pupassword", $"\"{puPassword}\"",
                    "/test",
                    "/installer", $"\"{installer}\"",
                    "/installerArgs", $"\"{installerArgs}\"",
                });
                // The path is a folder and not a .vhd file, so RunCommand takes the create branch.
                // That branch must leave test1.vhd, test1.package.xml and test1.package.ico in the
                // folder.
                AssertAreEqual(0, returnCode);
                AssertIsTrue(File.Exists(vhdFile), $"vhdFile : {vhdFile}");
                AssertIsTrue(File.Exists(xmlFile), $"xmlFile : {xmlFile}");
                AssertIsTrue(File.Exists(icoFile), $"icoFile : {icoFile}");
                // test running with argfile
                returnCode = Program.Main(new string[]
                {
                    "argfile",
                    "/argfile", $"\"{argFile}\"",
                    "/crypto", $"\"Aes\"",
                    "/cryptokey", $"\"secret\"",
                    "/path", "\"" + testFolder + "\"",
                    "/loglevel", $"{logLevel}",
                    "/logpath", $"\"{logPath}\"",
                });
                // ArgFile needs no administrator rights, and success is judged by the args.json
                // file existing.
                AssertAreEqual(0, returnCode);
                AssertIsTrue(File.Exists(argFile), $"argFile : {argFile}");
                // clean up after install
                ProcessRun(installer, uninstallerArgs);
                if (!noTestCleanup)
                {
                    if (Directory.Exists(testFolder))
                    {
                        Directory.Delete(testFolder, true);
                    }
                }
                errorsOccurred = false;
                Log.Always("-----------------------------------------------------------------------------------");
                Log.Always("---------------------- TEST COMPLETED WITHOUT ERRORS ------------------------------");
                Log.Always("-----------------------------------------------------------------------------------");
            }
            finally
            {
                if (errorsOccurred)
                {
                    Log.Always("cleaning up as best we can");
                    // The uninstall and the folder delete are guarded separately, so a failure in
                    // one does not skip the other. Neither one replaces the exception already
                    // leaving the try block.
                    try
                    {
                        ProcessRun(installer, uninstallerArgs);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"uninstaller error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                    }
                    try
                    {
                        if (!noTestCleanup)
                        {
                            if (Directory.Exists(testFolder))
                            {
                                Directory.Delete(testFolder, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"delete test folder error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                    }
                    Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                    Log.Always("ERRORS ERRORS ERRORS --- TEST COMPLETED WITH ERRORS --- ERRORS ERRORS ERRORS ERRORS");
                    Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                }
            }
        }

        /// <summary>
        /// Throws instead of returning false, so a mismatch aborts Run and sets off its finally
        /// cleanup.
        /// </summary>
        private static void AssertAreEqual(int expected, int actual)
        {
            if (expected != actual)
            {
                throw new Exception($"expected: {expected}, actual: {actual}");
            }
        }

        private static void AssertIsTrue(bool condition, string msg)
        {
            if (!condition)
            {
                throw new Exception($"assertion is not true : {msg}");
            }
        }

        /// <summary>
        /// Starts the file directly, without the shell and with no window, and blocks until it
        /// exits with no timeout. Its exit code is never read, so a failing uninstall does not fail
        /// the test.
        /// </summary>
        private static void ProcessRun(string file, string args)
        {
            using (var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = file,
                    Arguments = args,
                }
            })
            {
                process.Start();
                process.WaitForExit();
            }
        }
    }
}
