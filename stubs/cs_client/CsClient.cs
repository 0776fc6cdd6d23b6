// Stand-in for the maker's capture service and its two clients (cs_client): it captures what changes under the
// configured profile path between BeginCapture and EndCapture into the package folder's Files, writes the .cap
// file listing it, replays a mounted package's files onto the profile and reverses them, keeps disk shadows
// with a hash key, and bundles a staged package into <name>.vhd.exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace cs_client
{
    public class DiskShadow
    {
        public string HashKey { get; set; }
        public string File { get; set; }
    }

    /// <summary>
    /// The capture service's state, shared by both clients.
    /// </summary>
    internal static class CaptureService
    {
        public const string FilesFolder = "Files";
        public static string ProfilePath;
        public static bool DifferentialPaths;
        public static bool Running;
        public static string PackageDir;
        public static Dictionary<string, (long, DateTime)> Snapshot;
        public static List<string> Captured = new List<string>();
        public static List<string> Replayed = new List<string>();
        public static readonly List<DiskShadow> Shadows = new List<DiskShadow>();

        public static string Profile => ProfilePath ?? throw new InvalidOperationException("the capture service is not configured");

        /// <summary>
        /// The profile's files by path relative to it; user data (AppData) only with differential paths.
        /// </summary>
        public static Dictionary<string, (long, DateTime)> Scan()
        {
            Directory.CreateDirectory(Profile);
            return Directory.GetFiles(Profile, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(Profile, f))
                .Where(f => DifferentialPaths || !f.StartsWith("AppData" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(f => f, f => (new FileInfo(Path.Combine(Profile, f)).Length, File.GetLastWriteTimeUtc(Path.Combine(Profile, f))));
        }

        /// <summary>
        /// The package folders on a mounted disk: those that hold captured files.
        /// </summary>
        public static IEnumerable<(string Source, string Relative)> PackageFiles(string mountPath)
        {
            return Directory.GetDirectories(mountPath)
                .Select(d => Path.Combine(d, FilesFolder)).Where(Directory.Exists)
                .SelectMany(files => Directory.GetFiles(files, "*", SearchOption.AllDirectories).Select(f => (f, Path.GetRelativePath(files, f))));
        }
    }

    public static class CsWinClient
    {
        /// <summary>
        /// Captures below this path; a trailing \*.* is the whole folder.
        /// </summary>
        public static void Configure(string includePath)
        {
            var path = OperatingSystem.IsWindows() ? includePath : includePath.Replace('\\', '/');
            CaptureService.ProfilePath = path.EndsWith("*.*") ? Path.GetDirectoryName(path) : path;
        }

        public static void SetDifferentialPaths() => CaptureService.DifferentialPaths = true;

        public static void ClearDifferentialPaths() => CaptureService.DifferentialPaths = false;

        public static void Start() => CaptureService.Running = true;

        public static void Stop()
        {
            CaptureService.Running = false;
            CaptureService.Snapshot = null;
        }

        /// <summary>
        /// Copies the mounted package's files onto the profile.
        /// </summary>
        public static void Replay(string mountPath)
        {
            CaptureService.Replayed = new List<string>();
            foreach (var (source, relative) in CaptureService.PackageFiles(mountPath))
            {
                var target = Path.Combine(CaptureService.Profile, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
                CaptureService.Replayed.Add($"{relative}:{new FileInfo(source).Length}");
            }
        }

        /// <summary>
        /// Removes the mounted package's files, and the folders they leave empty, from the profile.
        /// </summary>
        public static void Reverse(string mountPath)
        {
            foreach (var (_, relative) in CaptureService.PackageFiles(mountPath))
            {
                var target = Path.Combine(CaptureService.Profile, relative);
                File.Delete(target);
                for (var folder = Path.GetDirectoryName(target);
                     folder != CaptureService.Profile && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any();
                     folder = Path.GetDirectoryName(folder))
                    Directory.Delete(folder);
            }
        }

        /// <summary>
        /// The blocks of the last replay of the shadow disk, base-64 encoded.
        /// </summary>
        public static string GatherCachedBlocksAsString(string diskShadowHashKey)
        {
            if (CaptureService.Shadows.All(s => s.HashKey != diskShadowHashKey))
                throw new ArgumentException($"no disk shadow with hash key '{diskShadowHashKey}'");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", CaptureService.Replayed)));
        }

        /// <summary>
        /// Writes &lt;disk name&gt;.exe beside the staged disk: an archive of the disk, its xml, the icon and
        /// the bundler's arguments.
        /// </summary>
        public static void Bundle(string stagingDir, string cliOverride, byte[] iconBmp)
        {
            var vhdFile = Directory.GetFiles(stagingDir).First(f => (f.EndsWith(".vhd") || f.EndsWith(".vhdx")) && !Path.GetFileName(f).StartsWith("shadow-"));
            var bundle = vhdFile + ".exe";
            File.Delete(bundle);
            using var archive = ZipFile.Open(bundle, ZipArchiveMode.Create);
            foreach (var file in Directory.GetFiles(stagingDir, "*.package.xml").Append(vhdFile))
                archive.CreateEntryFromFile(file, Path.GetFileName(file));
            if (iconBmp?.Length > 0)
                using (var stream = archive.CreateEntry("icon.bmp").Open())
                    stream.Write(iconBmp);
            if (!string.IsNullOrEmpty(cliOverride))
                using (var writer = new StreamWriter(archive.CreateEntry("bundler.args").Open()))
                    writer.Write(cliOverride);
        }
    }

    public static class CsWebClient
    {
        public static void BeginCapture(string packageDir, bool? noHCCapture)
        {
            if (!CaptureService.Running)
                throw new InvalidOperationException("the capture service is not running");
            CaptureService.PackageDir = packageDir;
            CaptureService.Snapshot = CaptureService.Scan();
            CaptureService.Captured = new List<string>();
        }

        /// <summary>
        /// Copies every file added or changed in the profile since BeginCapture into the package
        /// folder's Files.
        /// </summary>
        public static void EndCapture()
        {
            if (CaptureService.Snapshot == null)
                throw new InvalidOperationException("no capture is running");
            foreach (var (file, state) in CaptureService.Scan())
            {
                if (CaptureService.Snapshot.TryGetValue(file, out var before) && before == state)
                    continue;
                var target = Path.Combine(CaptureService.PackageDir, CaptureService.FilesFolder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(CaptureService.Profile, file), target, true);
                CaptureService.Captured.Add(file);
            }
            CaptureService.Snapshot = null;
        }

        /// <summary>
        /// Writes the list of the files the capture took.
        /// </summary>
        public static void DownloadCapFile(string capFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(capFile));
            File.WriteAllLines(capFile, CaptureService.Captured.Prepend($"; captured from {CaptureService.Profile}"));
        }

        public static void CreateDiskShadow(string shadowVhdFile, string vhdFile)
        {
            File.Copy(vhdFile, shadowVhdFile);
            using var stream = File.OpenRead(shadowVhdFile);
            CaptureService.Shadows.Add(new DiskShadow { File = shadowVhdFile, HashKey = Convert.ToHexString(SHA1.HashData(stream)) });
        }

        public static List<DiskShadow> GetDiskShadows() => CaptureService.Shadows.ToList();

        public static void DeleteDiskShadow(string shadowVhdFile) => CaptureService.Shadows.RemoveAll(s => s.File == shadowVhdFile);
    }
}
