/*
 * Carries the Get Job options: agent connection, an optional arguments file with its crypto
 * settings, and the job Id, which becomes empty when omitted.
 */
using lw.system.security.cryptography;
using lw.system.reflection;

namespace agent_client
{
    internal class GetJobArgs
    {
        public string? ArgFile { get; set; }
        public CryptoType? Crypto { get; set; }
        public string? CryptoKey { get; set; }
        public string? AgentAddress { get; set; }
        [Crypted, PrintMask] public string? AgentUsername { get; set; }
        [Crypted, PrintMask] public string? AgentPassword { get; set; }

        public string? Id { get; set; }
    }
}
