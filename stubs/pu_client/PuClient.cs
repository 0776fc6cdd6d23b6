// Replacement of the maker's client of the PU (package updater) server.
using System;
using fpa_model;
using lw.log;

namespace pu_client
{
    public static class PuClient
    {
        /// <summary>
        /// Nothing to check without an address.
        /// </summary>
        public static void ValidateAccess(string name, string address, string username, string password)
        {
            Log.MethodParams(name, address, username);
            if (string.IsNullOrEmpty(address))
                return;
            throw new NotSupportedException("no PU server client here yet");
        }

        public static PackageXml Add(PackageXml packageXml, string address, string username, string password)
        {
            throw new NotSupportedException("no PU server client here yet");
        }

        public static void UpdateConfigWithFlexApp(string configuration, string filter, string description, string displayName, string packageId,
            string address, string username, string password)
        {
            throw new NotSupportedException("no PU server client here yet");
        }
    }
}

namespace pu_model
{
    /// <summary>
    /// What a call to home tells the server of an installer.
    /// </summary>
    public class InstallerInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public long Size { get; set; }
        public string Sha1 { get; set; }
    }
}
