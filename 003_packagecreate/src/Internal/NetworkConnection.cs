using System;
using lw.log;

namespace package_create.Internal
{
    /// <summary>
    /// The credentials for a network path, held while the connection is in use. This host reaches
    /// every path it can see without them, so only their use is logged.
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
