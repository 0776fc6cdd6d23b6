// Replacement of the maker's lw.system.io and lw.system.runtime helpers.
#nullable enable

using System.IO;
using System.Linq;

namespace lw.system.io
{
    public static class PathUtil
    {
        /// <summary>
        /// Replaces each character that a Windows file name cannot hold with '_'.
        /// </summary>
        public static string SanitizeFilename(string filename)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            return new string(filename.Select(c => invalid.Contains(c) || c < ' ' ? '_' : c).ToArray());
        }
    }
}

namespace lw.system.runtime
{
    public static class StringExtensions
    {
        /// <summary>
        /// The value cut to maxLength characters, with "..." after a cut.
        /// </summary>
        public static string Ellipsis(this string value, int maxLength)
        {
            return value.Length <= maxLength ? value : value.Substring(0, maxLength) + "...";
        }
    }
}
