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
        /// A cloud path such as s3://bucket/key into its bucket (or container) and key; as a local
        /// path it may come with one slash or with backslashes (s3:\bucket\key).
        /// </summary>
        public static (string Bucket, string Key) Split(string path)
        {
            var parts = path.Substring(path.IndexOf(':') + 1).TrimStart('/', '\\').Replace('\\', '/').Split('/', 2);
            return (parts[0], parts.Length > 1 ? parts[1].TrimEnd('/') : "");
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
