// Replacement of the maker's lw.system.validation.
#nullable enable

using lw.log;
using System;
using System.IO;

namespace lw.system.validation
{
    public static class Validate
    {
        /// <summary>
        /// A file that, when given, must exist.
        /// </summary>
        public static void File(string name, string? path)
        {
            if (!string.IsNullOrEmpty(path))
                FileExists(path, name);
        }

        /// <summary>
        /// A file that, when given, need not exist yet, but is not a folder.
        /// </summary>
        public static void OptionalFile(string name, string? path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(LocalPath.From(path)))
                throw new ArgumentException($"{name} : '{path}' is a folder");
        }

        public static void FileExists(string? path, string name)
        {
            IsNotNullOrEmpty(path, name);
            if (!System.IO.File.Exists(LocalPath.From(path!)))
                throw new FileNotFoundException($"{name} : '{path}' does not exist");
        }

        public static void IsNotNullOrEmpty(string? value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException($"{name} cannot be null or empty");
        }
    }
}
