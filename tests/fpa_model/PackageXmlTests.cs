/*
 * Checks the package model: PackageConverter mapping between PackageXml and the fap form in both
 * directions, PackagesXmlSerializer file handling, reading a Windows-1252 file, and
 * PackageXmlFactory building, updating and version parsing. Each test object gets its own temp
 * folder, deleted on Dispose.
 */
using fpa_model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fpa.tests.fpa_model
{
    public class PackageXmlTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("fpa-model").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// A package with every list filled, so each conversion path has data to carry.
        /// </summary>
        private static PackageXml Sample(string id) => new PackageXml
        {
            Id = id,
            DisplayName = "Notepad++",
            PackageType = PackageType.Vhdx,
            History = new List<string> { "one", "two" },
            Icon = new byte[] { 1, 2, 3 },
            DependencyIdList = new List<string> { "d1" },
            DependencyNameList = new List<string> { "dep" },
            Links = new List<PackageLink> { new PackageLink { Location = "app.lnk", Target = "app.exe" } },
        };

        [Fact]
        public void PackageConverter_RoundTripsAndTurnsVhdxIntoVhd()
        {
            var package = Sample("1");
            // Vhdx becomes Vhd, the history lines join with Environment.NewLine, icon bytes {1, 2,
            // 3} become the base64 text AQID, and the id and name lists pair up into a dictionary,
            // d1 to dep.
            var fap = PackageConverter.Convert(package)!;
            Assert.Equal(PackageType.Vhd, fap.PackageType);
            Assert.Equal("one" + Environment.NewLine + "two", fap.History);
            Assert.Equal("AQID", fap.Image);
            Assert.Equal("dep", fap.Dependencies["d1"]);
            // Links must be new objects, not shared with the source package.
            Assert.NotSame(package.Links![0], fap.Links[0]);

            // Converting back splits the history, decodes the icon and rebuilds the id list.
            var back = PackageConverter.Convert(fap)!;
            Assert.Equal(new[] { "one", "two" }, back.History);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Icon);
            Assert.Equal("app.exe", back.Links![0].Target);
            Assert.Equal(new[] { "d1" }, back.DependencyIdList);

            // Fix applies the same Vhdx to Vhd change to an existing object, and converting null
            // gives null.
            fap.PackageType = PackageType.Vhdx;
            PackageConverter.Fix(fap);
            Assert.Equal(PackageType.Vhd, fap.PackageType);
            Assert.Null(PackageConverter.Convert((PackageXml?)null));
        }

        [Fact]
        public void PackagesXmlSerializer_AddsLoadsSavesAndDeletes()
        {
            // The sub folder does not exist yet, so Add must create it.
            var xmlFile = Path.Combine(folder, "sub", "packages.xml");
            PackagesXmlSerializer.Add(Sample("1"), xmlFile);
            PackagesXmlSerializer.Add(Sample("2"), xmlFile);
            var packages = PackagesXmlSerializer.Load(xmlFile);
            // Packages load in the order they were added.
            Assert.Equal(new[] { "1", "2" }, packages.ConvertAll(p => p.Id));
            Assert.Equal("app.lnk", packages[1].Links![0].Location);
            Assert.False(File.Exists(xmlFile + ".old"));

            var text = PackagesXmlSerializer.SaveToString(packages);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", text);
            Assert.Equal(2, PackagesXmlSerializer.LoadFromString(text)!.Count);
            // An empty string loads as null, not as an empty list.
            Assert.Null(PackagesXmlSerializer.LoadFromString(""));

            // A stale .old file is left in place; the next Save must still succeed and remove it.
            File.WriteAllText(xmlFile + ".old", "left by a failed save");
            PackagesXmlSerializer.Save(packages.GetRange(0, 1), xmlFile);
            Assert.Single(PackagesXmlSerializer.Load(xmlFile));
            Assert.False(File.Exists(xmlFile + ".old"));
            PackagesXmlSerializer.Delete(xmlFile);
            // Loading or deleting a file that no longer exists throws ArgumentException.
            Assert.Throws<ArgumentException>(() => PackagesXmlSerializer.Load(xmlFile));
            Assert.Throws<ArgumentException>(() => PackagesXmlSerializer.Delete(xmlFile));

            // A bare file name is saved in the current directory.
            var cwd = Directory.GetCurrentDirectory();
            // The process-wide current directory is changed, so it is restored in finally even
            // when Add fails.
            Directory.SetCurrentDirectory(folder);
            try
            {
                PackagesXmlSerializer.Add(Sample("3"), "packages.xml");
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            Assert.Single(PackagesXmlSerializer.Load(Path.Combine(folder, "packages.xml")));
        }

        [Fact]
        public void PackagesXmlSerializer_LoadsAWindows1252File()
        {
            var xmlFile = Path.Combine(folder, "packages.xml");
            var xml = "<?xml version=\"1.0\" encoding=\"Windows-1252\"?>\r\n<ArrayOfPackage><Package Version=\"2\"><Id>1</Id><DisplayName>Caf\u00e9</DisplayName></Package></ArrayOfPackage>";
            // é has the same byte (0xE9) in Latin-1 and Windows-1252, so these bytes are a valid
            // Windows-1252 file.
            File.WriteAllBytes(xmlFile, Encoding.Latin1.GetBytes(xml));

            Assert.Equal("Caf\u00e9", PackagesXmlSerializer.Load(xmlFile)[0].DisplayName);
        }

        [Fact]
        public void PackageXmlFactory_NewAndUpdate()
        {
            var vhdFile = Path.Combine(folder, "app.vhdx");
            // A 10-byte file makes ActualSizeInBytes 10, and rewriting it with 30 bytes gives 30
            // after Update.
            File.WriteAllBytes(vhdFile, new byte[10]);

            // Version "1.2" parses to (1, 2, 0, 0), and the .vhdx path still gives
            // PackageType.Vhd.
            var package = PackageXmlFactory.New("app", vhdFile, @"C:\packages\app.vhdx", @"\\server\share\setup.exe", "/S",
                null, null, null, 20, true, null, "1.2", null, null);
            Assert.Equal(PackageType.Vhd, package.PackageType);
            Assert.Equal(VirtualDiskType.Fixed, package.VirtualDiskType);
            Assert.Equal(10, package.ActualSizeInBytes);
            Assert.Equal((1, 2, 0, 0), (package.VersionMajor, package.VersionMinor, package.VersionBuild, package.VersionRevision));
            Assert.Matches(@"^Package created on:.* by:.+\\.+ with:", package.History![0]);
            Assert.Equal(PackageType.Cloud, PackageXmlFactory.New("app", vhdFile, "s3://bucket/app.vhdx", "setup.exe", "",
                "me", null, null, 20, false, null, null, null, null).PackageType);
            // A disk file that does not exist throws ArgumentException.
            Assert.Throws<ArgumentException>(() => PackageXmlFactory.New("app", vhdFile + ".none", "x", "setup.exe", "",
                null, null, null, 20, false, null, null, null, null));

            File.WriteAllBytes(vhdFile, new byte[30]);
            PackageXmlFactory.Update(package, vhdFile, "patch.exe", "/q", "admin", null!, null!, "3.4.5.6", null!, null, "blocks");
            Assert.Equal(2, package.History.Count);
            Assert.Contains("updated", package.History[1]);
            Assert.Contains("by:admin", package.History[1]);
            Assert.Equal("patch.exe /q", package.Installers![1]);
            Assert.Equal(30, package.ActualSizeInBytes);
            Assert.Equal((3, 4, 5, 6), (package.VersionMajor, package.VersionMinor, package.VersionBuild, package.VersionRevision));
            Assert.Equal("blocks", package.PrePlayBlocks);
        }

        [Theory]
        [InlineData(null, 0, 0, 0, 0)]
        [InlineData("7", 7, 0, 0, 0)]
        [InlineData("x", 0, 0, 0, 0)]
        [InlineData("1..2", 1, 2, 0, 0)]
        [InlineData("1.x.3", 1, 0, 3, 0)]
        [InlineData("1.2.3.4.5", 1, 2, 3, 4)]
        public void PackageXmlFactory_ParseVersion(string? version, int major, int minor, int build, int revision)
        {
            PackageXmlFactory.ParseVersion(version, out var a, out var b, out var c, out var d);
            Assert.Equal((major, minor, build, revision), (a, b, c, d));
        }
    }
}
