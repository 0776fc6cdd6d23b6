// Replacement of the maker's lw.system.io.NetworkConnection: Windows' connection to a network share with
// its credentials, which this host lacks; it reaches every path it can see without them, so only the
// connection it is given is logged.
#nullable enable

using System;
using lw.log;

namespace lw.system.io
{
    /// <summary>
    /// The credentials for a network path, held while the connection is in use.
    /// </summary>
    public class NetworkConnection : IDisposable
    {
        public NetworkConnection(string name, string path, string username, string password)
        {
            Log.MethodParams(name, path, username);
            if (!string.IsNullOrEmpty(username) && path != null && (path.StartsWith(@"\\") || path.StartsWith("//")))
            {
                Log.Debug($"{name}: connecting to '{path}' as '{username}'");
            }
        }

        public void Dispose()
        {
        }
    }
}
