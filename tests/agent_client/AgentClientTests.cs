/*
 * Runs agent-client's Main in-process and checks its exit code and captured output. One test
 * writes an argument file with Create ArgFile and reads it back with Get Status; the other checks
 * help output and an unknown command.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace fpa.tests.agent_client
{
    public class AgentClientTests
    {
        /// <summary>
        /// Captures both the exit code and the console output of one Main call.
        /// </summary>
        private static (int Code, string Output) Run(params string[] args) =>
            ProgramRun.Capture(() => global::agent_client.Program.Main(args));

        [Fact]
        public void CreateArgFile_EncryptsTheCredentialsThatGetStatusReadsBack()
        {
            using var host = new HostStandIn();
            var file = Path.Combine(host.Folder, "a.json");
            var (code, _) = Run("Create", "ArgFile", "/ArgFile", file, "/CryptoKey", "k", "/AgentAddress", "https://localhost:1",
                "/AgentUsername", "u", "/AgentPassword", "p", "/Name", "n");
            Assert.Equal(0, code);
            var json = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            Assert.Equal("n", json.GetProperty("Name").GetString());
            Assert.Equal("https://localhost:1", json.GetProperty("AgentAddress").GetString());
            // The stored username must differ from the plain "u", so credentials are kept
            // encrypted, and the crypto key itself is never written into the file.
            Assert.NotEqual("u", json.GetProperty("AgentUsername").GetString());
            Assert.False(json.TryGetProperty("CryptoKey", out _));

            var (status, output) = Run("Get", "Status", "/ArgFile", file, "/CryptoKey", "k");
            Assert.Equal(0, status);
            // Nothing listens on port 1 of localhost, so the status decrypted with the right key
            // reports the agent as unreachable while the command still exits with 0.
            Assert.Contains("Agent <https://localhost:1> is <Incommunicado>", output);
            // The wrong key cannot decrypt the stored credentials, so the command fails.
            Assert.NotEqual(0, Run("Get", "Status", "/ArgFile", file, "/CryptoKey", "wrong").Item1);
        }

        [Fact]
        public void HelpAndUnknownCommands()
        {
            var (code, output) = Run("Help");
            Assert.Equal(0, code);
            Assert.Contains("Usage    : agent-client", output);
            // /h after a command prints the same usage text as Help.
            Assert.Contains("Usage    : agent-client", Run("Create", "Package", "/h").Item2);
            Assert.NotEqual(0, Run("Get", "Package").Item1);
        }
    }
}
