using fpa_model;
using pu_client;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace fpa.tests.pu_client
{
    /// <summary>
    /// The PU client against the stand-in server, started on a free loopback port.
    /// </summary>
    public class PuClientTests : IDisposable
    {
        private readonly HostStandIn host = new HostStandIn();
        private readonly IDisposable server;
        private readonly string address;

        public PuClientTests()
        {
            var port = FreePort();
            address = $"http://127.0.0.1:{port}";
            server = global::pu_server.PuServer.Start("127.0.0.1", port, "test", "correct");
        }

        public void Dispose()
        {
            server.Dispose();
            host.Dispose();
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ValidateAccess_AcceptsTheServersCredentialsOnly()
        {
            PuClient.ValidateAccess("PuAddress", null, null, null);
            PuClient.ValidateAccess("PuAddress", address, "test", "correct");
            Assert.Throws<UnauthorizedAccessException>(() => PuClient.ValidateAccess("PuAddress", address, "test", "wrong"));
            Assert.ThrowsAny<Exception>(() => PuClient.ValidateAccess("PuAddress", $"http://127.0.0.1:{FreePort()}", "test", "correct"));
        }

        [Fact]
        public void Add_StoresThePackageUnderTheServersId()
        {
            var package = new PackageXml { Id = "local", DisplayName = "app", PackageType = PackageType.Vhdx, History = new() { "created" } };
            var added = PuClient.Add(package, address, "test", "correct");

            Assert.NotEqual("local", added.Id);
            Assert.Equal(("app", PackageType.Vhd), (added.DisplayName, added.PackageType));
            var stored = File.ReadAllText(Path.Combine(host.Folder, "pu-server", "packages", added.Id + ".json"));
            Assert.Contains("\"Name\": \"app\"", stored);
            Assert.Throws<UnauthorizedAccessException>(() => PuClient.Add(package, address, "test", "wrong"));

            PuClient.UpdateConfigWithFlexApp("c", "f", "d", "app", added.Id!, address, "test", "correct");
            Assert.Contains(added.Id!, File.ReadAllText(Path.Combine(host.Folder, "pu-server", "configurations", "c.json")));
        }
    }
}
