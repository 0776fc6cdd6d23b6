namespace garretec.cloud.io
{
    using System;
    using System.Linq;

    /// <summary>
    /// Paths that are either local (or network) paths or cloud paths such as s3://bucket/folder.
    /// </summary>
    public static class CPath
    {
        private static readonly string[] CloudSchemes = { "s3://", "az://", "gs://" };

        public static bool IsCloud(string path)
        {
            return CloudSchemes.Any(scheme => path.StartsWith(scheme, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Like Path.Combine, but a cloud path is joined with '/'.
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            return IsCloud(path1) ? path1.TrimEnd('/') + "/" + path2.TrimStart('/') : System.IO.Path.Combine(path1, path2);
        }

        /// <summary>
        /// The part after the last '/' or '\'.
        /// </summary>
        public static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }
    }
}
