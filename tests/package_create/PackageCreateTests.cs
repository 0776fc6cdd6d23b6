/*
 * Drives package_create's Program.Main inside the test process through ProgramRun.Capture, which
 * hands back the exit code and the captured output. Each test writes small bash installers into
 * the host folder that fill "$userprofile". It then checks what the program leaves behind: the
 * .vhd archive and its companion files under the packages folder, the package XML read back with
 * PackageXmlSerializer, the profile, and exit codes. Several Run calls happen within one test, so
 * later calls act on files that earlier calls wrote, such as extending an existing archive.
 */
using fpa_model;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace fpa.tests.package_create
{
    /// <summary>
    /// Runs package-create's Main on a host stand-in of its own, with installer scripts that write
    /// into the profile; needs root, as the program does.
    /// </summary>
    public class PackageCreateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own HostStandIn, and
        /// Dispose releases it when the test ends.
        /// </summary>
        private readonly HostStandIn host = new HostStandIn();
        /// <summary>
        /// This is computed rather than created: the folder appears only when the program writes to
        /// it, which the failing-installer test relies on when it asserts that the folder is
        /// absent.
        /// </summary>
        private string Packages => Path.Combine(host.Folder, "packages");

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Main runs in this process, not as a child, so Capture can return both its exit code and
        /// what it printed.
        /// </summary>
        private static (int Code, string Output) Run(params string[] args) =>
            ProgramRun.Capture(() => global::package_create.Program.Main(args));

        /// <summary>
        /// The shebang makes the file directly executable by bash. Owner-only read, write and
        /// execute bits are set so the script can be launched as a program.
        /// </summary>
        private string Installer(string name, string body)
        {
            var file = Path.Combine(host.Folder, name);
            File.WriteAllText(file, "#!/bin/bash\n" + body + "\n");
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return file;
        }

        /// <summary>
        /// Writes a program folder and a Desktop shortcut with an icon, and exits with its argument.
        /// </summary>
        private string AppInstaller()
        {
            // Only {data} is interpolated when the script is written; $userprofile and $1 stay
            // literal in the raw string, so bash expands them when the installer runs, and $1
            // becomes the script's exit code.
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            return Installer("app.sh", $"""
                mkdir -p "$userprofile/Programs/My App" "$userprofile/Desktop"
                echo hello > "$userprofile/Programs/My App/app.sh"
                cp "{data}/app.ico" "$userprofile/Programs/My App/app.ico"
                cp "{data}/app.lnk" "$userprofile/Desktop/My App.lnk"
                exit $1
                """);
        }

        /// <summary>
        /// The &amp;&amp; writes plugin.txt only if the folder was created, and the script exits
        /// with the status of its last command.
        /// </summary>
        private string PluginInstaller() => Installer("plugin.sh", "mkdir -p \"$userprofile/Plugin\" && echo plugin > \"$userprofile/Plugin/plugin.txt\"");

        /// <summary>
        /// The .vhd is opened as a zip archive, so the tests can list captured files by their
        /// "Name/Files/..." entry paths.
        /// </summary>
        private static string[] DiskFiles(string vhdFile)
        {
            using var disk = ZipFile.OpenRead(vhdFile);
            return disk.Entries.Select(e => e.FullName).ToArray();
        }

        [Fact]
        public void Package_CapturesANewPackageThenExtendsIt()
        {
            var packagesXml = Path.Combine(host.Folder, "packages.xml");
            // /InstallerArgs "0" reaches the script as $1, so AppInstaller exits 0 and the capture
            // counts as successful.
            var (code, output) = Run("Package", "/Name", "My App", "/Path", Packages, "/Installer", AppInstaller(), "/InstallerArgs", "0",
                "/NoSystemRestore", "/PackagesXml", packagesXml, "/Test");

            Assert.Equal(0, code);
            var vhdFile = Path.Combine(Packages, "My App.vhd");
            // Every output is named after /Name: the archive, a .vhd.exe beside it, an icon and a
            // bitmap.
            Assert.All(new[] { vhdFile, vhdFile + ".exe", Path.Combine(Packages, "My App.package.ico"), Path.Combine(Packages, "My App.bmp") }, f => Assert.True(File.Exists(f), f));
            var package = PackageXmlSerializer.Load(Path.Combine(Packages, "My App.package.xml"));
            Assert.Contains("<DisplayName>My App</DisplayName>", output);
            // Installers records the script's file name followed by its arguments, not the full
            // path that the test passed.
            Assert.Equal(new[] { "app.sh 0" }, package.Installers);
            Assert.Single(package.History!);
            // "BM" is the two-byte signature that opens a Windows bitmap, so the stored Icon is
            // bitmap data rather than the copied .ico.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(package.Icon!, 0, 2));
            var link = Assert.Single(package.Links!);
            // The shortcut's paths are stored with the capture profile replaced by %userprofile%
            // and with backslash separators.
            Assert.Equal((@"%userprofile%\Programs\My App\app.sh", "--start", "My App shortcut", @"%userprofile%\Programs\My App\app.ico"),
                (link.Target, link.Arguments, link.Description, link.IconLocation));
            // Captured files keep their profile-relative path under "<Name>/Files/" in the
            // archive.
            Assert.Contains("My App/Files/Programs/My App/app.sh", DiskFiles(vhdFile));
            Assert.Contains("My App/Files/Desktop/My App.lnk", DiskFiles(vhdFile));
            // After capture nothing the installer wrote may remain in the profile, so the next run
            // starts from an empty one.
            Assert.Empty(Directory.GetFileSystemEntries(host.Profile));
            Assert.Equal("My App", Assert.Single(PackagesXmlSerializer.Load(packagesXml)).DisplayName);

            // A separate package B is captured into the same folder first, showing that a new name
            // yields a new archive beside My App.
            Assert.Equal(0, Run("Package", "/Name", "B", "/Path", Packages, "/Installer", PluginInstaller(), "/NoSystemRestore").Code);
            // When /Path names an existing .vhd, the package is extended instead of created:
            // History and Installers grow to two, and the archive keeps app.sh next to the new
            // plugin.txt.
            Assert.Equal(0, Run("Package", "/Path", vhdFile, "/Name", "My App", "/Installer", PluginInstaller(), "/NoSystemRestore").Code);
            Assert.True(File.Exists(Path.Combine(Packages, "B.vhd")));
            package = PackageXmlSerializer.Load(Path.Combine(Packages, "My App.package.xml"));
            Assert.Equal(2, package.History!.Count);
            Assert.Equal(2, package.Installers!.Count);
            Assert.Contains("My App/Files/Plugin/plugin.txt", DiskFiles(vhdFile));
            Assert.Contains("My App/Files/Programs/My App/app.sh", DiskFiles(vhdFile));
            // The profile is emptied again after the extension.
            Assert.Empty(Directory.GetFileSystemEntries(host.Profile));
        }

        [Fact]
        public void Package_ReturnsTheInstallersExitCodeOrTimeout()
        {
            // A non-zero installer exit becomes the program's exit code, and nothing survives: no
            // packages folder, an empty FpaStaging under temp, and an empty profile.
            Assert.Equal(3, Run("Package", "/Name", "A", "/Path", Packages, "/Installer", AppInstaller(), "/InstallerArgs", "3", "/NoSystemRestore").Code);
            Assert.False(Directory.Exists(Packages));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(host.Folder, "temp", "FpaStaging")));
            Assert.Empty(Directory.GetFileSystemEntries(host.Profile));

            // With /InstallerExitCode 3 the same exit counts as accepted, so A.vhd is written
            // while 3 is still returned.
            Assert.Equal(3, Run("Package", "/Name", "A", "/Path", Packages, "/Installer", AppInstaller(), "/InstallerArgs", "3",
                "/InstallerExitCode", "3", "/NoSystemRestore").Code);
            Assert.True(File.Exists(Path.Combine(Packages, "A.vhd")));

            // The script sleeps 10 s against a 500 ms limit; the run must return this fixed code
            // and write no archive.
            Assert.Equal(-202983453, Run("Package", "/Name", "B", "/Path", Packages, "/Installer", Installer("slow.sh", "sleep 10"),
                "/InstallerTimeoutMs", "500", "/NoSystemRestore").Code);
            Assert.False(File.Exists(Path.Combine(Packages, "B.vhd")));
            // With no /Path the run fails with -1 before packaging.
            Assert.Equal(-1, Run("Package", "/Name", "C", "/Installer", PluginInstaller()).Code);
        }

        [Fact]
        public void Package_RollsBackThroughSystemRestoreOrTheAlternateCommand()
        {
            // Without /NoSystemRestore, a run leaves a restore point with this description and a
            // Successful last restore status, both read back through system_restore's static API.
            Assert.Equal(0, Run("Package", "/Name", "A", "/Path", Packages, "/Installer", PluginInstaller()).Code);
            Assert.Equal(global::system_restore.RestoreStatus.Successful, global::system_restore.SystemRestore.GetLastRestoreStatus());
            Assert.NotNull(global::system_restore.SystemRestore.GetRestorePoint("Fpa System Restore Point"));

            // alt.sh writes all its arguments into the file named by its first, so a marker file
            // holding its own path proves that /AltRestoreCmd ran with /AltRestoreCmdArgs.
            var marker = Path.Combine(host.Folder, "rolled-back");
            Assert.Equal(0, Run("Package", "/Name", "B", "/Path", Packages, "/Installer", PluginInstaller(),
                "/AltRestoreCmd", Installer("alt.sh", "echo \"$@\" > \"$1\""), "/AltRestoreCmdArgs", marker).Code);
            Assert.Equal(marker, File.ReadAllText(marker).Trim());
        }

        [Fact]
        public void ArgFile_IsReadBackByPackage()
        {
            var argFile = Path.Combine(host.Folder, "a.json");
            // ArgFile mode saves the options to a.json under /CryptoKey: the path is stored
            // readable, while the password value must not appear in plain text.
            Assert.Equal(0, Run("ArgFile", "/ArgFile", argFile, "/CryptoKey", "k", "/Path", Packages, "/PathUsername", "u", "/PathPassword", "secret").Code);
            Assert.DoesNotContain("secret", File.ReadAllText(argFile));
            Assert.Contains(Packages, File.ReadAllText(argFile));

            // A different key must fail. The matching key restores /Path, so x.vhd lands in
            // Packages even though this call gives no /Path.
            Assert.NotEqual(0, Run("Package", "/ArgFile", argFile, "/CryptoKey", "wrong", "/Name", "x", "/Installer", PluginInstaller(), "/NoSystemRestore").Code);
            Assert.Equal(0, Run("Package", "/ArgFile", argFile, "/CryptoKey", "k", "/Name", "x", "/Installer", PluginInstaller(), "/NoSystemRestore").Code);
            Assert.True(File.Exists(Path.Combine(Packages, "x.vhd")));
        }
    }
}
