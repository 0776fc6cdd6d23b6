using fpa_model;
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace fpa.tests.package_create
{
    /// <summary>
    /// package-create against outside servers: moto_server for S3, the stand-in PU server for the
    /// Test command. Each is started by the test on a free loopback port.
    /// </summary>
    public class CloudAndTestCommandTests : IDisposable
    {
        private readonly HostStandIn host = new HostStandIn();

        public void Dispose() => host.Dispose();

        private static int Run(params string[] args) => ProgramRun.Capture(() => global::package_create.Program.Main(args)).Code;

        [Fact]
        public void Package_UploadsToAndExtendsFromS3()
        {
            var port = pu_client.PuClientTests.FreePort();
            var url = $"http://127.0.0.1:{port}";
            using var moto = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            using var http = new HttpClient();
            try
            {
                for (var i = 0; i < 100 && !Reachable(http, url); i++)
                    Thread.Sleep(100);
                http.PutAsync($"{url}/bucket", null).Result.EnsureSuccessStatusCode();
                var installer = Path.Combine(host.Folder, "install.sh");
                File.WriteAllText(installer, "#!/bin/bash\nmkdir -p \"$userprofile/App\" && echo $1 > \"$userprofile/App/$1.txt\"\n");
                File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                var s3 = new[] { "/PathUsername", "k", "/PathPassword", "s", "/CustomStorageUrl", url, "/Installer", installer, "/NoSystemRestore" };

                Assert.Equal(0, Run([.. s3, "Package", "/Name", "s3app", "/Path", "s3://bucket/apps", "/InstallerArgs", "one"]));
                Assert.Equal(0, Run([.. s3, "Package", "/Path", "s3://bucket/apps/s3app.vhd", "/InstallerArgs", "two"]));
                Assert.NotEqual(0, Run([.. s3, "Package", "/Name", "s3app", "/Path", "s3://missing/apps"]));

                var xml = Path.Combine(host.Folder, "s3app.package.xml");
                var storage = new S3Storage(new S3Configuration { ServiceUrl = url }, new S3Credential { AccessKey = "k", SecretKey = "s" });
                storage.Download("s3://bucket/apps/s3app.package.xml", xml);
                Assert.True(((IStorageFile)storage).Exists("s3://bucket/apps/s3app.vhd"));
                var package = PackageXmlSerializer.Load(xml);
                Assert.Equal(PackageType.Cloud, package.PackageType);
                Assert.Equal(new[] { "install.sh one", "install.sh two" }, package.Installers);
            }
            finally
            {
                moto.Kill(true);
            }
        }

        private static bool Reachable(HttpClient http, string url)
        {
            try
            {
                http.GetAsync(url).Wait();
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        [Fact]
        public void Test_PackagesTheSampleInstallerIntoThePuServer()
        {
            var port = pu_client.PuClientTests.FreePort();
            using var server = global::pu_server.PuServer.Start("127.0.0.1", port, "test", "correct");

            Assert.Equal(0, Run("Test", "/PuAddress", $"http://127.0.0.1:{port}"));
            Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "pu-server", "packages")));
            Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "pu-server", "callhome")));
            Assert.Empty(Directory.GetFileSystemEntries(host.Profile));
        }
    }
}
