using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace fpa.tests
{
    /// <summary>
    /// Runs a program's Main and captures what it writes to stdout; finds a free loopback port for
    /// the servers the tests start.
    /// </summary>
    internal static class ProgramRun
    {
        public static (int Code, string Output) Capture(Func<int> main)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                return (main(), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
