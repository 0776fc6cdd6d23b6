/*
 * Carries the Create ArgFile options: the inherited package options, plus the target file path,
 * its crypto settings and the agent connection that Program.CreateArgFile saves.
 */
using lw.system.security.cryptography;
using lw.system.reflection;
using fpa_model;

namespace agent_client
{
    public class CreateArgFileArgs : PackageCreateArgs
    {
        public string? ArgFile { get; set; }

        public CryptoType? Crypto { get; set; }
        public string? CryptoKey { get; set; }

        public string? AgentAddress { get; set; }

        [Crypted, PrintMask] public string? AgentUsername { get; set; }
        [Crypted, PrintMask] public string? AgentPassword { get; set; }
    }
}
