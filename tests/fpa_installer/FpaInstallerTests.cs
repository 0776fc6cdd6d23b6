/*
 * Runs fpa-installer's Main in-process against a fresh HostStandIn folder and checks the files and
 * registry.json it leaves there. The tests cover help, EULA and extract output, a plain install
 * and uninstall, and installing the primary and agent services.
 */
using System;
using System.IO;
using Xunit;

namespace fpa.tests.fpa_installer
{
    /// <summary>
    /// fpa-installer through its Main, into folders of a host stand-in of its own; needs root, as the
    /// program does.
    /// </summary>
    public class FpaInstallerTests : IDisposable
    {
        private readonly HostStandIn host = new HostStandIn();

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Returns only the exit code of one Main call.
        /// </summary>
        private static int Run(params string[] args) => ProgramRun.Capture(() => global::fpa_installer.Program.Main(args)).Code;

        private string Folder(string name) => Path.Combine(host.Folder, name);

        /// <summary>
        /// Read again on every access, so each assert sees the registry as it is at that moment.
        /// </summary>
        private string Registry => File.ReadAllText(Folder("registry.json"));

        [Fact]
        public void HelpEulaAndExtract()
        {
            var (help, usage) = ProgramRun.Capture(() => global::fpa_installer.Program.Main(["Help"]));
            Assert.Equal(0, help);
            Assert.Contains("Usage    : fpa-installer", usage);
            // Eula writes EULA.rtf into the given folder; the file must start as RTF.
            Assert.Equal(0, Run("Eula", "/Path", Folder("eula")));
            Assert.StartsWith(@"{\rtf1", File.ReadAllText(Path.Combine(Folder("eula"), "EULA.rtf")));
            Assert.Equal(0, Run("Extract", "/Path", Folder("extract")));
            // Extract writes every shipped component but not the installer itself.
            Assert.All(new[] { "agent-service.dll", "primary-service.dll", "package-create.dll", "agent-client.dll", "system-restore.dll", "dotnet-hosting-win.exe" },
                f => Assert.True(File.Exists(Path.Combine(Folder("extract"), f)), f));
            Assert.False(File.Exists(Path.Combine(Folder("extract"), "fpa-installer.dll")));
        }

        [Fact]
        public void InstallAndUninstall()
        {
            var path = Folder("fpa");
            // Without /AcceptEula, Install exits with 1 and creates nothing.
            Assert.Equal(1, Run("Install", "/Path", path));
            Assert.False(Directory.Exists(path));
            // A UNC path is rejected even when the EULA is accepted.
            Assert.NotEqual(0, Run("Install", "/Path", @"\\server\share", "/AcceptEula"));

            Assert.Equal(0, Run("Install", "/Path", path, "/AcceptEula"));
            Assert.True(File.Exists(Path.Combine(path, "package-create.dll")));
            // The install path and display name are recorded in registry.json, and uninstall
            // removes the path again.
            Assert.Contains($"\"InstallPath\": \"{path}\"", Registry);
            Assert.Contains("\"DisplayName\": \"FlexApp Packaging Automation\"", Registry);

            Assert.Equal(0, Run("Uninstall", "/Path", path));
            Assert.False(File.Exists(Path.Combine(path, "package-create.dll")));
            Assert.DoesNotContain(path, Registry);
        }

        [Fact]
        public void InstallPrimaryAndAgent()
        {
            var path = Folder("fpa");
            // The primary service is installed, started and given its port in its own appsettings
            // file.
            Assert.Equal(0, Run("Install", "Primary", "/Path", path, "/PrimaryUsername", "a", "/PrimaryPassword", "b", "/Port", "9175", "/AcceptEula"));
            Assert.Contains("Running", File.ReadAllText(Path.Combine(host.Folder, "services", "lw-primary-service.json")));
            Assert.Contains("\"Port\": 9175", File.ReadAllText(Path.Combine(path, "primary-service.appsettings.json")));

            // Installing the agent also starts the container service and runs the runtime
            // installer; /SkipOptimizations is passed so that step is left out.
            Assert.Equal(0, Run("Install", "Agent", "/Path", path, "/AgentUsername", "u", "/AgentPassword", "p", "/Port", "9174", "/SkipOptimizations", "/AcceptEula"));
            Assert.Contains("Running", File.ReadAllText(Path.Combine(host.Folder, "services", "lw-agent-service.json")));
            Assert.Contains("Running", File.ReadAllText(Path.Combine(host.Folder, "services", "fpa-container-service.json")));
            Assert.Contains("RuntimeInstaller.exe", File.ReadAllText(Path.Combine(host.Folder, "outside-tools.log")));
            Assert.Contains("\"AuthUsername\": \"u\"", File.ReadAllText(Path.Combine(path, "agent-service.appsettings.json")));

            Assert.Equal(0, Run("Uninstall", "/Path", path));
            // Uninstall removes every service file the two installs created.
            Assert.Empty(Directory.GetFiles(Path.Combine(host.Folder, "services")));
        }
    }
}
