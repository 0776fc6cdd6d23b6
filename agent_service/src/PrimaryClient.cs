/*
 * Calls the primary service's api/agent endpoint with the primary's credentials. Adding posts an
 * agent's address and credentials; removing deletes by address. Each call opens and disposes its
 * own client.
 */
using System;
using lw.log;
using lw.system.net;

namespace primary_client {
    /// <summary>
    /// Registers agents with primary-service, through its agents endpoint.
    /// </summary>
    public static class PrimaryClient {
        private const string AgentRelativeUrl = "api/agent";

        public static void AddAgent(string primaryAddress, string primaryUsername, string primaryPassword, string agentUrl, string authUsername, string authPassword) {
            // The passwords are left out of the log.
            Log.MethodParams(primaryAddress, primaryUsername, agentUrl, authUsername);
            using var client = new JsonAwareWebClient(primaryAddress, primaryUsername, primaryPassword);
            client.Post(AgentRelativeUrl, new { Url = agentUrl, Username = authUsername, Password = authPassword });
        }

        public static void DeleteAgent(string primaryAddress, string primaryUsername, string primaryPassword, string agentUrl) {
            Log.MethodParams(primaryAddress, primaryUsername, agentUrl);
            using var client = new JsonAwareWebClient(primaryAddress, primaryUsername, primaryPassword);
            client.Delete($"{AgentRelativeUrl}?url={Uri.EscapeDataString(agentUrl)}");
        }
    }
}
