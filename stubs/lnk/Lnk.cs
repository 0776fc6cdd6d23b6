// Stand-in for the maker's lnk library: the shortcuts in the stand-in profile's and the common Desktop and
// Start Menu folders, read from the real .lnk (Shell Link) format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SpecialFolder = System.Environment.SpecialFolder;

namespace lnk
{
    /// <summary>
    /// One shortcut as a .lnk file stores it.
    /// </summary>
    public class WinLink
    {
        public string Location { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public int IconIndex { get; set; }
        public int Hotkey { get; set; }
        public int ShowCommand { get; set; }
    }

    public static class Lnk
    {
        public static List<SpecialFolder> DefaultSpecialFolders()
        {
            return new List<SpecialFolder> { SpecialFolder.Desktop, SpecialFolder.StartMenu, SpecialFolder.CommonDesktopDirectory, SpecialFolder.CommonStartMenu };
        }

        /// <summary>
        /// The folder of a special folder on this host: the user's under %userprofile%, the common
        /// ones under HOST_STANDIN.
        /// </summary>
        public static string GetFolderPath(SpecialFolder specialFolder)
        {
            var profile = Environment.GetEnvironmentVariable("userprofile") ?? throw new InvalidOperationException("userprofile is not set, source stubs/host.env");
            var host = Environment.GetEnvironmentVariable("HOST_STANDIN") ?? throw new InvalidOperationException("HOST_STANDIN is not set, source stubs/host.env");
            switch (specialFolder)
            {
                case SpecialFolder.Desktop: return Path.Combine(profile, "Desktop");
                case SpecialFolder.StartMenu: return Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu");
                case SpecialFolder.CommonDesktopDirectory: return Path.Combine(host, "Users", "Public", "Desktop");
                case SpecialFolder.CommonStartMenu: return Path.Combine(host, "ProgramData", "Microsoft", "Windows", "Start Menu");
                default: throw new ArgumentException($"special folder '{specialFolder}' is not known here");
            }
        }

        /// <summary>
        /// Every .lnk file in the special folders and below.
        /// </summary>
        public static List<string> Find(List<SpecialFolder> specialFolders)
        {
            return specialFolders.Select(GetFolderPath).Where(Directory.Exists)
                .SelectMany(folder => Directory.GetFiles(folder, "*.lnk", SearchOption.AllDirectories)).ToList();
        }

        /// <summary>
        /// The .lnk files in the special folders that are not among existingPaths.
        /// </summary>
        public static List<string> FindExcept(List<string> existingPaths, List<SpecialFolder> specialFolders)
        {
            return Find(specialFolders).Except(existingPaths).ToList();
        }

        public static List<WinLink> GetAll(List<string> lnkFiles)
        {
            return lnkFiles.Select(Read).ToList();
        }

        /// <summary>
        /// A Desktop shortcut if there is one, else the first; null for none.
        /// </summary>
        public static string PickPrimary(List<string> lnkFiles)
        {
            var desktops = new[] { GetFolderPath(SpecialFolder.Desktop), GetFolderPath(SpecialFolder.CommonDesktopDirectory) };
            return lnkFiles.FirstOrDefault(f => desktops.Contains(Path.GetDirectoryName(f))) ?? lnkFiles.FirstOrDefault();
        }

        /// <summary>
        /// Reads a .lnk file: the header, the ID list (skipped), the link info's local base path and
        /// the string data (name, relative path, working directory, arguments, icon location).
        /// </summary>
        public static WinLink Read(string lnkFile)
        {
            var data = File.ReadAllBytes(lnkFile);
            if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C)
                throw new InvalidDataException($"'{lnkFile}' is not a shell link");
            var flags = BitConverter.ToInt32(data, 0x14);
            var link = new WinLink
            {
                Location = lnkFile,
                IconIndex = BitConverter.ToInt32(data, 0x38),
                ShowCommand = BitConverter.ToInt32(data, 0x3C),
                Hotkey = BitConverter.ToUInt16(data, 0x40)
            };
            var unicode = (flags & 0x80) != 0;
            var offset = 0x4C;
            if ((flags & 0x1) != 0)
                offset += 2 + BitConverter.ToUInt16(data, offset);
            if ((flags & 0x2) != 0)
            {
                var infoSize = BitConverter.ToInt32(data, offset);
                var infoHeaderSize = BitConverter.ToInt32(data, offset + 4);
                if ((BitConverter.ToInt32(data, offset + 8) & 0x1) != 0)
                {
                    link.Target = infoHeaderSize >= 0x24
                        ? ReadNullTerminated(data, offset + BitConverter.ToInt32(data, offset + 0x1C), true)
                        : ReadNullTerminated(data, offset + BitConverter.ToInt32(data, offset + 0x10), false);
                    link.Target += ReadNullTerminated(data, offset + BitConverter.ToInt32(data, offset + 0x18), false);
                }
                offset += infoSize;
            }
            string relativePath = null;
            if ((flags & 0x4) != 0) link.Description = ReadCounted(data, ref offset, unicode);
            if ((flags & 0x8) != 0) relativePath = ReadCounted(data, ref offset, unicode);
            if ((flags & 0x10) != 0) link.WorkingDirectory = ReadCounted(data, ref offset, unicode);
            if ((flags & 0x20) != 0) link.Arguments = ReadCounted(data, ref offset, unicode);
            if ((flags & 0x40) != 0) link.IconLocation = ReadCounted(data, ref offset, unicode);
            link.Target = string.IsNullOrEmpty(link.Target) ? relativePath : link.Target;
            return link;
        }

        private static string ReadCounted(byte[] data, ref int offset, bool unicode)
        {
            int count = BitConverter.ToUInt16(data, offset);
            offset += 2;
            var bytes = unicode ? count * 2 : count;
            var value = (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(data, offset, bytes);
            offset += bytes;
            return value;
        }

        private static string ReadNullTerminated(byte[] data, int offset, bool unicode)
        {
            var end = offset;
            var width = unicode ? 2 : 1;
            while (end + width <= data.Length && (data[end] != 0 || (unicode && data[end + 1] != 0)))
                end += width;
            return (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(data, offset, end - offset);
        }
    }
}
