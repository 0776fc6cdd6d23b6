// Replacement of the maker's lw.system.validation.
#nullable enable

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
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                throw new ArgumentException($"{name} : '{path}' is a folder");
        }

        /// <summary>
        /// A local file; a storage path such as s3://bucket/key is checked by its storage.
        /// </summary>
        public static void FileExists(string? path, string name)
        {
            IsNotNullOrEmpty(path, name);
            if (!path!.Contains("://") && !System.IO.File.Exists(path))
                throw new FileNotFoundException($"{name} : '{path}' does not exist");
        }

        public static void IsNotNullOrEmpty(string? value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException($"{name} cannot be null or empty");
        }
    }
}
