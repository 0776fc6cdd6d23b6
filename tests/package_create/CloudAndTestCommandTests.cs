/*
 * Runs package-create's Main in-process against cloud storage servers and a PU server started on
 * free loopback ports. PackageAndExtend makes a package in a storage folder, extends it from its
 * disk there, and reads the package xml back through an IStorageFile client. S3 and Azure use
 * external server processes started through StartServer, while Google Cloud Storage and the PU
 * server run in-process. Each server is stopped in finally or by using, so a failing assert does
 * not leave it running.
 */
using fpa_model;
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.AzureStorage;
using garretec.cloud.io.GoogleCloudStorage;
using Azure.Storage;
using Azure.Storage.Blobs;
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

        /// <summary>
        /// A package made in the storage folder, then extended from its disk there; returns the
        /// package xml from the storage.
        /// </summary>
        private PackageXml PackageAndExtend(string folder, string[] storageArgs, IStorageFile storage)
        {
            var installer = Path.Combine(host.Folder, "install.sh");
            // The script writes a file named after its first argument, so each run leaves its own
            // mark in the profile.
            File.WriteAllText(installer, "#!/bin/bash\nmkdir -p \"$userprofile/App\" && echo $1 > \"$userprofile/App/$1.txt\"\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Storage credentials and URL come first, shared by both runs; /NoSystemRestore skips
            // the restore point.
            string[] args = [.. storageArgs, "/Installer", installer, "/NoSystemRestore"];
            // The first run creates app.vhd in the folder, and the second run passes that disk's
            // path to extend it with a second installer.
            Assert.Equal(0, Run([.. args, "Package", "/Name", "app", "/Path", folder, "/InstallerArgs", "one"]));
            Assert.Equal(0, Run([.. args, "Package", "/Path", folder + "/app.vhd", "/InstallerArgs", "two"]));
            Assert.True(storage.Exists(folder + "/app.vhd"));
            var xml = Path.Combine(host.Folder, "app.package.xml");
            storage.Download(folder + "/app.package.xml", xml);
            var package = PackageXmlSerializer.Load(xml);
            Assert.Equal(PackageType.Cloud, package.PackageType);
            // Both installer runs are recorded in order as the script file name plus its argument.
            Assert.Equal(new[] { "install.sh one", "install.sh two" }, package.Installers);
            return package;
        }

        private static Process StartServer(string fileName, string arguments, string url, HttpClient http)
        {
            // Output is redirected so the server's console text does not mix into the test run.
            var server = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Waits up to 100 times at 100 ms, about 10 seconds, and returns the process even if
            // the server never answered.
            for (var i = 0; i < 100 && !Reachable(http, url); i++)
                Thread.Sleep(100);
            return server;
        }

        [Fact]
        public void Package_UploadsToAndExtendsFromS3()
        {
            var url = $"http://127.0.0.1:{ProgramRun.FreePort()}";
            using var http = new HttpClient();
            using var moto = StartServer("moto_server", $"-H 127.0.0.1 -p {new Uri(url).Port}", url, http);
            try
            {
                // A PUT on the server creates the bucket the package is written to.
                http.PutAsync($"{url}/bucket", null).Result.EnsureSuccessStatusCode();
                var storage = new S3Storage(new S3Configuration { ServiceUrl = url }, new S3Credential { AccessKey = "k", SecretKey = "s" });
                string[] s3 = ["/PathUsername", "k", "/PathPassword", "s", "/CustomStorageUrl", url];
                PackageAndExtend("s3://bucket/apps", s3, storage);
                http.PutAsync($"{url}/root", null).Result.EnsureSuccessStatusCode();
                // A path naming only a bucket, with no folder under it, must work too; /bin/true
                // is used as an installer that does nothing and succeeds.
                Assert.Equal(0, Run([.. s3, "Package", "/Name", "app", "/Path", "s3://root", "/Installer", "/bin/true", "/NoSystemRestore"]));
                Assert.True(((IStorageFile)storage).Exists("s3://root/app.vhd"));
                // A bucket that does not exist makes the command fail.
                Assert.NotEqual(0, Run([.. s3, "Package", "/Name", "s3app", "/Path", "s3://missing/apps", "/Installer", "x"]));
            }
            finally
            {
                // Kill(true) ends the whole process tree, in finally so the server stops even when
                // an assert fails.
                moto.Kill(true);
            }
        }

        [Fact]
        public void Package_UploadsToAndExtendsFromAzure()
        {
            const string account = "devstoreaccount1";
            const string key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
            var url = $"http://127.0.0.1:{ProgramRun.FreePort()}";
            using var http = new HttpClient();
            using var azurite = StartServer("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {new Uri(url).Port} --location {host.Folder}/azurite --skipApiVersionCheck", url, http);
            try
            {
                // The blob container has to exist before package-create can write into it.
                new BlobServiceClient(new Uri($"{url}/{account}"), new StorageSharedKeyCredential(account, key)).CreateBlobContainer("packages");
                string[] azure = ["/PathUsername", account, "/PathPassword", key, "/CustomStorageUrl", url];
                PackageAndExtend("az://packages/apps", azure, new AzureBlobStorage(account, key, url));
                // Prefixing AAAA makes a different key, so authentication fails and the command
                // exits nonzero.
                Assert.NotEqual(0, Run(["/PathUsername", account, "/PathPassword", "AAAA" + key, "/CustomStorageUrl", url, "Package", "/Name", "b", "/Path", "az://packages/apps", "/Installer", "x"]));
            }
            finally
            {
                azurite.Kill(true);
            }
        }

        [Fact]
        public void Package_UploadsToAndExtendsFromGoogleCloudStorage()
        {
            var port = ProgramRun.FreePort();
            using var server = global::gcs_server.GcsServer.Start("127.0.0.1", port);
            // The Google Cloud client library sends its calls to this host when the variable is
            // set; it is cleared in finally so later tests use no emulator.
            Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", $"http://127.0.0.1:{port}");
            try
            {
                using var http = new HttpClient();
                // Creates bucket b through the storage JSON API before packaging into it.
                http.PostAsync($"http://127.0.0.1:{port}/storage/v1/b?project=p", new StringContent("{\"name\":\"b\"}")).Result.EnsureSuccessStatusCode();
                var credential = Path.Combine(host.Folder, "credential.json");
                PackageAndExtend("gs://b/apps", ["/PathPassword", credential], new GcsStorage(credential));
                // The server keeps uploaded objects as files under the host folder, so the upload
                // is checked on disk as well.
                Assert.True(File.Exists(Path.Combine(host.Folder, "gcs", "b", "apps", "app.vhd.exe")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", null);
            }
        }

        private static bool Reachable(HttpClient http, string url)
        {
            try
            {
                // GetAsync does not throw on an error status, so any HTTP answer counts as
                // reachable; only a failed connection, wrapped in AggregateException by Wait,
                // returns false.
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
            var port = ProgramRun.FreePort();
            // The PU server accepts only username test with password correct.
            using var server = global::pu_server.PuServer.Start("127.0.0.1", port, "test", "correct");

            // The Test command must leave exactly one package and one callhome file on the server
            // and an empty profile afterwards.
            Assert.Equal(0, Run("Test", "/PuAddress", $"http://127.0.0.1:{port}"));
            Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "pu-server", "packages")));
            Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "pu-server", "callhome")));
            Assert.Empty(Directory.GetFileSystemEntries(host.Profile));

            var packages = Path.Combine(host.Folder, "packages");
            // A wrong PU password makes Package fail, and no disk file is left behind.
            Assert.NotEqual(0, Run("Package", "/Name", "app", "/Path", packages, "/Installer", "/bin/true", "/NoSystemRestore",
                "/PuAddress", $"http://127.0.0.1:{port}", "/PuUsername", "test", "/PuPassword", "wrong"));
            Assert.False(File.Exists(Path.Combine(packages, "app.vhd")));
        }
    }
}
