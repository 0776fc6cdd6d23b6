using System;
using System.Net;
using System.Text;
using lw.log;
using lw.system.net;

namespace primary_client {
    /// <summary>
    /// Registers agents with primary-service, through its agents endpoint.
    /// </summary>
    public static class PrimaryClient {
        private const string AgentRelativeUrl = "api/agent";

        public static void AddAgent(string primaryAddress, string primaryUsername, string primaryPassword, string agentUrl, string authUsername, string authPassword) {
            Log.MethodParams(primaryAddress, primaryUsername, agentUrl, authUsername);
            using var client = Client(primaryAddress, primaryUsername, primaryPassword);
            client.Post(AgentRelativeUrl, new { Url = agentUrl, Username = authUsername, Password = authPassword });
        }

        public static void DeleteAgent(string primaryAddress, string primaryUsername, string primaryPassword, string agentUrl) {
            Log.MethodParams(primaryAddress, primaryUsername, agentUrl);
            using var client = Client(primaryAddress, primaryUsername, primaryPassword);
            client.Delete($"{AgentRelativeUrl}?url={Uri.EscapeDataString(agentUrl)}");
        }

        private static JsonAwareWebClient Client(string address, string username, string password) {
            var client = new JsonAwareWebClient(address);
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            return client;
        }
    }
}
