/*
 * Carries the Get Status options, which are only the agent connection and an optional arguments
 * file read with the given crypto settings.
 */
using lw.system.security.cryptography;
using lw.system.reflection;

namespace agent_client
{
    internal class GetStatusArgs
    {
        public string? ArgFile { get; set; }

        public CryptoType? Crypto { get; set; }
        public string? CryptoKey { get; set; }

        public string? AgentAddress { get; set; }

        [Crypted, PrintMask] public string? AgentUsername { get; set; }
        [Crypted, PrintMask] public string? AgentPassword { get; set; }
    }
}
