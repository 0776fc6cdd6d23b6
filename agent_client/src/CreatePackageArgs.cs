/*
 * Carries the Create Package options: the package settings plus an optional arguments file, its
 * crypto settings and the agent connection. FinishDeserialization also uses this type for job
 * input data.
 */
using lw.system.security.cryptography;
using lw.system.reflection;
using fpa_model;
using lw.log;
using System.Text.Json;

namespace agent_client
{
    internal class CreatePackageArgs : PackageCreateArgs
    {
        public string? ArgFile { get; set; }

        public CryptoType? Crypto { get; set; }
        public string? CryptoKey { get; set; }

        public string? AgentAddress { get; set; }

        [Crypted, PrintMask] public string? AgentUsername { get; set; }
        [Crypted, PrintMask] public string? AgentPassword { get; set; }
    }
}
