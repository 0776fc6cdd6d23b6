// Replacement of the maker's lw.system.security.principal.
#nullable enable

using System;

namespace lw.system.security.principal
{
    public static partial class Identity
    {
        /// <summary>
        /// True for an elevated process: root on this host.
        /// </summary>
        public static bool IsAdministrator() => Environment.IsPrivilegedProcess;
    }
}
