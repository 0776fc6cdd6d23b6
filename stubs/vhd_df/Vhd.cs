// Stand-in for the maker's virtual disk library (vhd_df): a disk file is a zip archive that keeps the files of
// the folder it is mounted on; mounting unpacks it there, unmounting packs the folder back and leaves it empty.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace vhd_df
{
    public static class Vhd
    {
        /// <summary>
        /// A new, empty disk; its size and type are recorded in the archive's comment.
        /// </summary>
        public static void Create(string vhdFile, int sizeGb, bool fixedType)
        {
            if (File.Exists(vhdFile))
                throw new IOException($"vhdFile: '{vhdFile}' already exists");
            using var archive = ZipFile.Open(vhdFile, ZipArchiveMode.Create);
            archive.Comment = $"sizeGb={sizeGb};fixed={fixedType}";
        }

        public static void Mount(string vhdFile, string mountPath)
        {
            if (!File.Exists(vhdFile))
                throw new FileNotFoundException($"vhdFile: '{vhdFile}' does not exist");
            Directory.CreateDirectory(mountPath);
            if (Directory.EnumerateFileSystemEntries(mountPath).Any())
                throw new IOException($"mountPath: '{mountPath}' is not empty");
            ZipFile.ExtractToDirectory(vhdFile, mountPath);
        }

        public static void Unmount(string vhdFile, string mountPath)
        {
            if (!Directory.Exists(mountPath))
                throw new DirectoryNotFoundException($"mountPath: '{mountPath}' is not mounted");
            string comment;
            using (var archive = ZipFile.OpenRead(vhdFile))
                comment = archive.Comment;
            File.Delete(vhdFile);
            ZipFile.CreateFromDirectory(mountPath, vhdFile);
            using (var archive = ZipFile.Open(vhdFile, ZipArchiveMode.Update))
                archive.Comment = comment;
            foreach (var directory in Directory.GetDirectories(mountPath))
                Directory.Delete(directory, true);
            foreach (var file in Directory.GetFiles(mountPath))
                File.Delete(file);
        }

        public static void Delete(string vhdFile)
        {
            File.Delete(vhdFile);
        }
    }
}
