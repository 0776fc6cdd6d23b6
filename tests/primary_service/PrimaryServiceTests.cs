/*
 * Drives primary_service's Program.Main inside the test process. It checks the HTTPS agent API and
 * the service lifecycle commands through the JSON files the host writes: services, firewall, users
 * and acl. The commands rewrite the settings file at RawAppSettingsSerializer.File, so its text is
 * read when the test instance is built and written back in Dispose before the host is released.
 * The Run test serves on a background task, waits until the listener answers, and stops the server
 * through the static Program.MyHost.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using global::primary_service;
using global::primary_service.Configuration;
using Xunit;

namespace fpa.tests.primary_service
{
    /// <summary>
    /// primary-service through its Main on a host stand-in of its own; its settings file is put
    /// back afterwards. Needs root, as the program does.
    /// </summary>
    public class PrimaryServiceTests : IDisposable
    {
        private readonly HostStandIn host = new HostStandIn();
        /// <summary>
        /// This is captured before any command runs, so Dispose restores exactly the text that was
        /// there before the test.
        /// </summary>
        private readonly string settings = File.ReadAllText(RawAppSettingsSerializer.File);

        public void Dispose()
        {
            // The settings are written back first; disposing the host afterwards keeps the restore
            // independent of the host's cleanup.
            File.WriteAllText(RawAppSettingsSerializer.File, settings);
            host.Dispose();
        }

        /// <summary>
        /// Only the exit code is kept; the Help check captures the output itself.
        /// </summary>
        private static int Run(params string[] args) => ProgramRun.Capture(() => Program.Main(args)).Code;

        private string HostFile(string name) => File.ReadAllText(Path.Combine(host.Folder, name));

        [Fact]
        public void Run_AnswersAuthenticatedRequestsAndKeepsTheAgents()
        {
            // FreePort picks the port, so the listener doesn't need a fixed one.
            var port = ProgramRun.FreePort();
            // Main blocks while serving, so it runs on a pool thread; its exit code is read only
            // after the host has been stopped in the finally block.
            var run = Task.Run(() => Run("Run", "/PrimaryUsername", "a", "/PrimaryPassword", "b", "/Port", $"{port}"));
            // The callback accepts any server certificate, so HTTPS requests succeed whatever
            // certificate the service presents.
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            {
                BaseAddress = new Uri($"https://127.0.0.1:{port}/")
            };
            HttpResponseMessage Send(HttpMethod method, string url, string user, string password, string? body = null)
            {
                var request = new HttpRequestMessage(method, url);
                // Basic authentication carries base64 of UTF-8 "user:password"; for example, "a:b"
                // gives "YTpi".
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return http.Send(request);
            }
            try
            {
                // This polls up to 200 times at 100 ms, about 20 s. A refused connection throws
                // HttpRequestException and is retried, while any HTTP response, even an error,
                // ends the wait.
                for (var i = 0; i < 200; i++)
                {
                    try
                    {
                        Send(HttpMethod.Get, "api/agent", "a", "b");
                        break;
                    }
                    catch (HttpRequestException)
                    {
                        Thread.Sleep(100);
                    }
                }
                // A wrong password must be rejected with 401 before any agent is added.
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/agent", "a", "wrong").StatusCode);
                // A posted agent is stored in AgentDb.DbFile together with its password, but the
                // GET listing must not echo the password value back.
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/agent", "a", "b", "{\"Url\":\"https://agent:9074\",\"Username\":\"u\",\"Password\":\"p\"}").StatusCode);
                var agentDb = File.ReadAllText(global::primary_service.Internal.AgentDb.DbFile);
                Assert.Contains("https://agent:9074", agentDb);
                Assert.Contains("\"Password\": \"p\"", agentDb);
                Assert.DoesNotContain("\"p\"", Send(HttpMethod.Get, "api/agent", "a", "b").Content.ReadAsStringAsync().Result);
                // Deletion is keyed by the agent's url query parameter and removes the entry from
                // the file.
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/agent?url=https://agent:9074", "a", "b").StatusCode);
                Assert.DoesNotContain("https://agent:9074", File.ReadAllText(global::primary_service.Internal.AgentDb.DbFile));
            }
            finally
            {
                // StopAsync makes Main return so run.Result can complete. The null check covers a
                // Main that failed before setting MyHost, and clearing MyHost afterwards keeps
                // later runs from seeing a stopped host.
                Program.MyHost?.StopAsync().Wait();
                Assert.Equal(0, run.Result);
                Program.MyHost = null;
            }
        }

        [Fact]
        public void HelpInstallStartStopUpdateResetAndUninstall()
        {
            // Help prints the usage text and exits 0.
            var (help, usage) = ProgramRun.Capture(() => Program.Main(["Help"]));
            Assert.Equal(0, help);
            Assert.Contains("Usage    : primary-service", usage);
            // Install without the primary credentials must fail without registering a service
            // file.
            Assert.NotEqual(0, Run("Install", "/ServiceUsername", "svc"));
            Assert.False(File.Exists(Path.Combine(host.Folder, "services", "lw-primary-service.json")));

            Assert.Equal(0, Run("Install", "/PrimaryUsername", "a", "/PrimaryPassword", "b", "/ServiceUsername", "svc", "/ServicePassword", "x",
                "/Port", "9175", "/CertPassword", "c"));
            var service = JsonDocument.Parse(HostFile("services/lw-primary-service.json")).RootElement;
            // The service runs under the given account and starts automatically; the firewall then
            // mentions the chosen port.
            Assert.Equal(("svc", "Automatic"), (service.GetProperty("Account").GetString(), service.GetProperty("StartMode").GetString()));
            Assert.Contains("9175", HostFile("firewall.json"));
            // The Sid of the first entry in users.json must appear in acl.json.
            var sid = JsonDocument.Parse(HostFile("users.json")).RootElement[0].GetProperty("Sid").GetString()!;
            Assert.Contains(sid, HostFile("acl.json"));
            // Install persists the port, the API credentials and the certificate password in the
            // settings file.
            var stored = RawAppSettingsSerializer.Load()!;
            Assert.Equal((9175, "a", "b", "c"), (stored.Port, stored.AuthUsername, stored.AuthPassword, stored.CertificatePassword));

            Assert.Equal(0, Run("Start"));
            Assert.Contains("Running", HostFile("services/lw-primary-service.json"));
            Assert.Equal(0, Run("Stop"));
            Assert.Contains("Stopped", HostFile("services/lw-primary-service.json"));
            // Update changes only the options it is given. "Warn" is stored as "Warning" in
            // Logging:LogLevel:Default, and AppSettingsReader with LogLevelTranslator maps it back
            // to lw.log's Warn.
            Assert.Equal(0, Run("Update", "/Port", "9176", "/EnableSwagger", "true", "/ServiceLogLevel", "Warn"));
            stored = RawAppSettingsSerializer.Load()!;
            Assert.Equal((9176, true, "Warning"), (stored.Port, stored.EnableSwagger, stored.Logging!.LogLevel!.Default));
            Assert.Equal(global::lw.log.LogLevel.Warn, LogLevelTranslator.ConvertToLwl(AppSettingsReader.Load().LogLevel));

            // Reset restores defaults: port 9075, Swagger off, Information, and null credentials.
            Assert.Equal(0, Run("Reset"));
            stored = RawAppSettingsSerializer.Load()!;
            Assert.Equal((9075, false, "Information", null, null), (stored.Port, stored.EnableSwagger, stored.Logging!.LogLevel!.Default, stored.AuthUsername, stored.AuthPassword));

            // Uninstall removes the service file and the firewall entry for the installed port,
            // after which Start fails.
            Assert.Equal(0, Run("Uninstall"));
            Assert.False(File.Exists(Path.Combine(host.Folder, "services", "lw-primary-service.json")));
            Assert.DoesNotContain("9175", HostFile("firewall.json"));
            Assert.NotEqual(0, Run("Start"));
        }
    }
}
