namespace garretec.cloud.io
{
    using System.IO;

    /// <summary>
    /// Folders in a storage: a local (or network) folder or a cloud bucket.
    /// </summary>
    public interface IStorageDirectory
    {
        bool Exists(string path);
        void CreateDirectory(string path);
        void Delete(string path, bool recursive);
    }

    /// <summary>
    /// Files in a storage, copied to and from local files.
    /// </summary>
    public interface IStorageFile
    {
        bool Exists(string path);
        void Download(string source, string destination);
        void Upload(string source, string destination);
    }

    /// <summary>
    /// Storage on local or network paths.
    /// </summary>
    public class LocalStorage : IStorageDirectory, IStorageFile
    {
        bool IStorageDirectory.Exists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);

        bool IStorageFile.Exists(string path) => File.Exists(path);

        public void Download(string source, string destination) => File.Copy(source, destination, true);

        public void Upload(string source, string destination) => File.Copy(source, destination, true);
    }
}
