/*
 * Runs agent-service's Main in-process, drives it through AgentClient calls and the agent-client
 * CLI, and checks the files its commands write under the HostStandIn folder. WithAgent starts the
 * service on a background task with fixed credentials and a free port, waits until it answers,
 * runs the test body against its address, and then stops it through the static Program.MyHost.
 * WaitForJob polls a job until it has finished. The real settings file is read when each test
 * object is built and written back on Dispose, because Update, Reset and Install change it.
 */
using agent_client;
using fpa_model;
using lw.system.job_management;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using AgentProgram = global::agent_service.Program;

namespace fpa.tests.agent_service
{
    /// <summary>
    /// agent-service through its Main, and agent-client's calls against it, on a host stand-in of
    /// its own; its settings file is put back afterwards. Needs root, as the program does.
    /// </summary>
    public class AgentServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own host folder and
        /// settings snapshot.
        /// </summary>
        private readonly HostStandIn host = new HostStandIn();
        private readonly string settingsFile = global::agent_service.Configuration.RawAppSettingsSerializer.DefaultFile;
        private readonly string settings;

        public AgentServiceTests() => settings = File.ReadAllText(settingsFile);

        public void Dispose()
        {
            // The settings file is written back before the host is disposed, while the environment
            // still matches the one the test ran with.
            File.WriteAllText(settingsFile, settings);
            host.Dispose();
        }

        /// <summary>
        /// Only the exit code is kept; the captured output is dropped.
        /// </summary>
        private static int Run(params string[] args) => ProgramRun.Capture(() => AgentProgram.Main(args)).Code;

        private static (int Code, string Output) RunClient(params string[] args) => ProgramRun.Capture(() => global::agent_client.Program.Main(args));

        /// <summary>
        /// Runs the agent on a free port while the test runs, and returns its address.
        /// </summary>
        private static T WithAgent<T>(Func<string, T> test, params string[] args)
        {
            var port = ProgramRun.FreePort();
            // Extra arguments such as /Mock go before the Run command; every test uses credentials
            // u/p and a 100 ms release delay.
            var run = Task.Run(() => Run([.. args, "Run", "/Port", $"{port}", "/AgentUsername", "u", "/AgentPassword", "p", "/ReleaseResourceDelayMs", "100"]));
            try
            {
                // Polls GetVersion up to 200 times at 100 ms, about 20 seconds; if the agent never
                // answers the loop just ends and the test body runs and fails on its own calls.
                for (var i = 0; i < 200; i++)
                {
                    try
                    {
                        AgentClient.GetVersion($"https://localhost:{port}", "u", "p");
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
                return test($"https://localhost:{port}");
            }
            finally
            {
                // Stopping the host lets Main return, so run.Result can assert exit code 0; MyHost
                // is cleared afterwards so the next test starts from null.
                AgentProgram.MyHost?.StopAsync().Wait();
                Assert.Equal(0, run.Result);
                AgentProgram.MyHost = null;
            }
        }

        private static Job WaitForJob(string id, string address)
        {
            var job = AgentClient.GetJob(id, address, "u", "p")!;
            // Polls up to 300 times at 100 ms, about 30 seconds, while the job is in process or
            // has no end time, and returns the last state read even if it has not finished.
            for (var i = 0; i < 300 && (job.JobStatus == JobStatus.InProcess || job.End == null); i++)
            {
                Thread.Sleep(100);
                job = AgentClient.GetJob(id, address, "u", "p")!;
            }
            return job;
        }

        [Fact]
        public void Mock_AnswersTheClientsCalls() => WithAgent(address =>
        {
            // A fresh mock agent reports status false, and a wrong password makes the call throw.
            Assert.False(AgentClient.GetStatus(address, "u", "p"));
            Assert.ThrowsAny<Exception>(() => AgentClient.GetStatus(address, "u", "wrong"));
            AgentClient.SetStatus(true, address, "u", "p");
            Assert.True(AgentClient.GetStatus(address, "u", "p"));
            AgentClient.SetStatus(false, address, "u", "p");
            Assert.Equal("1.0.0.0", AgentClient.GetVersion(address, "u", "p"));

            // The path password "secret" is sent here but comes back as "xxx" when the job is
            // listed, so stored jobs never show it.
            var job = AgentClient.CreatePackage(new PackageCreateArgs { Name = "app", PathPassword = "secret" }, address, "u", "p");
            Assert.Equal(JobStatus.Completed, WaitForJob($"{job.Id}", address).JobStatus);
            Assert.Contains("mock package create 'app'", AgentClient.GetLog($"{job.Id}", address, "u", "p"));
            var listed = Assert.Single(AgentClient.ListJob(address, "u", "p"));
            Assert.Equal("xxx", ((PackageCreateArgs)listed.InputData!).PathPassword);

            var id = Guid.NewGuid();
            // A job added by the client shows up next to the package job; deleting it leaves one
            // job and ClearJob removes the rest.
            AgentClient.AddJob(id, null, null, JobStatus.Cancelled, "added", address, "u", "p");
            Assert.Equal("added", AgentClient.GetJob($"{id}", address, "u", "p")!.Message);
            AgentClient.DeleteJob($"{id}", address, "u", "p");
            Assert.Single(AgentClient.ListJob(address, "u", "p"));
            AgentClient.ClearJob(address, "u", "p");
            Assert.Empty(AgentClient.ListJob(address, "u", "p"));

            string[] agent = ["/AgentAddress", address, "/AgentUsername", "u", "/AgentPassword", "p"];
            // The CLI prints the created job as JSON, and its Id is then used to read the job log
            // back through the CLI.
            var (code, output) = RunClient(["Create", "Package", .. agent, "/Name", "cli"]);
            Assert.Equal(0, code);
            var created = JsonDocument.Parse(output).RootElement.GetProperty("Id").GetString()!;
            WaitForJob(created, address);
            (code, output) = RunClient(["Get", "Job", "/Id", created, .. agent]);
            Assert.Equal(0, code);
            Assert.Contains("mock package create 'cli'", output);
            // The lambda must return a value for WithAgent; 0 is ignored.
            return 0;
        }, "/Mock");

        [Fact]
        public void PackageJob_EndsWithPackageCreatesExitCode() => WithAgent(address =>
        {
            var installer = Path.Combine(host.Folder, "install.sh");
            // The script creates a file under the profile and exits with its first argument, so
            // InstallerArgs sets the exit code package-create reports.
            File.WriteAllText(installer, "#!/bin/bash\nmkdir -p \"$userprofile/App\" && echo app > \"$userprofile/App/app.txt\"\nexit $1\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var packages = Path.Combine(host.Folder, "packages");
            PackageCreateArgs Args(string name, string exitCode) =>
                new PackageCreateArgs { Name = name, Path = packages, Installer = installer, InstallerArgs = exitCode, NoSystemRestore = true, PathPassword = "secret" };

            // Two jobs are queued back to back; the later check that the second starts no earlier
            // than the first ends shows jobs run one at a time.
            var good = AgentClient.CreatePackage(Args("good", "0"), address, "u", "p");
            var bad = AgentClient.CreatePackage(Args("bad", "3"), address, "u", "p");
            var goodJob = WaitForJob($"{good.Id}", address);
            // Exit code 0 gives Completed, while exit code 3 below gives Error with ExitCode 3.
            Assert.Equal((JobStatus.Completed, 0), (goodJob.JobStatus, goodJob.ExitCode));
            // OutputData holds the package xml, which must carry the package name as DisplayName.
            Assert.Contains("<DisplayName>good</DisplayName>", (string)goodJob.OutputData!.ToString()!);
            Assert.True(File.Exists(Path.Combine(packages, "good.vhd")));
            var badJob = WaitForJob($"{bad.Id}", address);
            Assert.Equal((JobStatus.Error, 3), (badJob.JobStatus, badJob.ExitCode));
            Assert.True(badJob.Start >= goodJob.End);
            Assert.Equal("xxx", ((PackageCreateArgs)badJob.InputData!).PathPassword);
            return 0;
        });

        [Fact]
        public void HelpUpdateResetInstallStartStopAndUninstall()
        {
            var (help, usage) = ProgramRun.Capture(() => AgentProgram.Main(["Help"]));
            Assert.Equal(0, help);
            Assert.Contains("Usage    : agent-service", usage);
            // Update writes the port and username into the settings file; Reset then brings back
            // port 9074 and no username.
            Assert.Equal(0, Run("Update", "/Port", "9274", "/AgentUsername", "v"));
            var stored = global::agent_service.Configuration.RawAppSettingsSerializer.Load(settingsFile, false);
            Assert.Equal((9274, "v"), (stored.Port, stored.AuthUsername));
            Assert.Equal(0, Run("Reset"));
            stored = global::agent_service.Configuration.RawAppSettingsSerializer.Load(settingsFile, false);
            Assert.Equal((9074, null), (stored.Port, stored.AuthUsername));

            // Install without agent credentials must fail.
            Assert.NotEqual(0, Run("Install", "/Port", "9174", "/SkipOptimizations", "/SkipRuntimes"));
            Assert.Equal(0, Run("Install", "/AgentUsername", "u", "/AgentPassword", "p", "/Port", "9174"));
            // Install records the service, its account, a firewall rule for the port and the
            // runtime installer call as files in the host folder, which the following asserts
            // read.
            var service = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.Folder, "services", "lw-agent-service.json"))).RootElement;
            Assert.Equal("fpa_services", service.GetProperty("Account").GetString());
            Assert.Contains("9174", File.ReadAllText(Path.Combine(host.Folder, "firewall.json")));
            Assert.Contains("RuntimeInstaller.exe", File.ReadAllText(Path.Combine(host.Folder, "outside-tools.log")));
            // Start and Stop show up as the state written in the service's file.
            Assert.Equal(0, Run("Start"));
            Assert.Contains("Running", File.ReadAllText(Path.Combine(host.Folder, "services", "lw-agent-service.json")));
            Assert.Equal(0, Run("Stop"));
            Assert.Contains("Stopped", File.ReadAllText(Path.Combine(host.Folder, "services", "lw-agent-service.json")));

            // Uninstall removes the service file, the service account and the firewall rule for
            // the port.
            Assert.Equal(0, Run("Uninstall"));
            Assert.False(File.Exists(Path.Combine(host.Folder, "services", "lw-agent-service.json")));
            Assert.DoesNotContain("fpa_services", File.ReadAllText(Path.Combine(host.Folder, "users.json")));
            Assert.DoesNotContain("9174", File.ReadAllText(Path.Combine(host.Folder, "firewall.json")));
        }
    }
}
