/*
 * Defines the shape stored in an arguments file: the package options plus the agent address and
 * credentials, read by ArgumentsFileDb.Get and written by ArgumentsFileDb.Create.
 */
using lw.system.security.cryptography;
using lw.system.reflection;
using fpa_model;

namespace agent_client.Internal
{
    class ArgumentsFile : PackageCreateArgs
    {
        public string? AgentAddress { get; set; }
        [Crypted, PrintMask] public string? AgentUsername { get; set; }
        [Crypted, PrintMask] public string? AgentPassword { get; set; }
    }
}
