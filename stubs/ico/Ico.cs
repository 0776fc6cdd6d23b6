// Stand-in for the maker's ico library, on real .ico and .bmp data: a shortcut's icon (the .ico its icon
// location names) as BMP bytes, and the package .ico made of the shortcuts' icons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ico
{
    public static class Ico
    {
        /// <summary>
        /// The largest image of the shortcut's icon as a .bmp file; null when the shortcut names no
        /// .ico or its image is not a bitmap.
        /// </summary>
        public static byte[] ExtractBmp(string lnkFile)
        {
            var image = ReadImages(lnkFile).OrderByDescending(i => i.Width * i.Height).FirstOrDefault();
            if (image == null || BitConverter.ToInt32(image.Data, 0) != 40)
                return null;
            // An icon's bitmap header gives twice the height (colour and mask); a .bmp gives the
            // image's own, and starts with a file header.
            var dib = (byte[])image.Data.Clone();
            BitConverter.GetBytes(BitConverter.ToInt32(dib, 8) / 2).CopyTo(dib, 8);
            int bitCount = BitConverter.ToUInt16(dib, 14);
            int colors = BitConverter.ToInt32(dib, 32);
            var paletteSize = (bitCount <= 8 ? (colors == 0 ? 1 << bitCount : colors) : 0) * 4;
            var bmp = new byte[14 + dib.Length];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(14 + 40 + paletteSize).CopyTo(bmp, 10);
            dib.CopyTo(bmp, 14);
            return bmp;
        }

        /// <summary>
        /// Writes one .ico holding the images of every shortcut's icon.
        /// </summary>
        public static void CreateResourceDll(List<string> lnkFiles, string icoFile)
        {
            var images = lnkFiles.SelectMany(ReadImages).ToList();
            using var writer = new BinaryWriter(File.Create(icoFile));
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)images.Count);
            var offset = 6 + 16 * images.Count;
            foreach (var image in images)
            {
                writer.Write(image.Entry, 0, 12);
                writer.Write(offset);
                offset += image.Data.Length;
            }
            foreach (var image in images)
                writer.Write(image.Data);
        }

        public static void Delete(string icoFile)
        {
            File.Delete(icoFile);
        }

        private sealed class Image
        {
            public byte[] Entry { get; set; }
            public byte[] Data { get; set; }
            public int Width => Entry[0] == 0 ? 256 : Entry[0];
            public int Height => Entry[1] == 0 ? 256 : Entry[1];
        }

        /// <summary>
        /// The images of the .ico that the shortcut's icon location names, if any.
        /// </summary>
        private static List<Image> ReadImages(string lnkFile)
        {
            var iconLocation = lnk.Lnk.Read(lnkFile).IconLocation;
            if (string.IsNullOrEmpty(iconLocation))
                return new List<Image>();
            var icoFile = Environment.ExpandEnvironmentVariables(iconLocation);
            icoFile = OperatingSystem.IsWindows() ? icoFile : icoFile.Replace('\\', '/');
            if (!icoFile.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) || !File.Exists(icoFile))
                return new List<Image>();
            var data = File.ReadAllBytes(icoFile);
            if (data.Length < 6 || BitConverter.ToUInt16(data, 2) != 1)
                throw new InvalidDataException($"'{icoFile}' is not an icon");
            var images = new List<Image>();
            for (var i = 0; i < BitConverter.ToUInt16(data, 4); i++)
            {
                var entry = data.AsSpan(6 + 16 * i, 16).ToArray();
                var size = BitConverter.ToInt32(entry, 8);
                var offset = BitConverter.ToInt32(entry, 12);
                images.Add(new Image { Entry = entry, Data = data.AsSpan(offset, size).ToArray() });
            }
            return images;
        }
    }
}
