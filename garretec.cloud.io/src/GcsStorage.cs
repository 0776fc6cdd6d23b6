/*
 * Maps the storage interfaces onto Google Cloud Storage. CPath.Split turns each path into a bucket
 * and a key, and a folder is every object whose name starts with key + "/". Every client call goes
 * through Call. Call turns refused credentials into UnauthorizedAccessException and a missing
 * bucket into DirectoryNotFoundException, keeping the original as the inner exception.
 */
namespace garretec.cloud.io.GoogleCloudStorage
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using global::Google;
    using global::Google.Api.Gax;
    using global::Google.Cloud.Storage.V1;

    /// <summary>
    /// Storage in Google Cloud Storage buckets, for paths such as gs://bucket/folder/file. A folder
    /// is the prefix of its objects.
    /// </summary>
    public class GcsStorage : IStorageDirectory, IStorageFile
    {
        private readonly StorageClient client;

        /// <summary>
        /// Signs in with the service account's credential file; where STORAGE_EMULATOR_HOST names
        /// an emulator, the client talks to it instead, without credentials.
        /// </summary>
        public GcsStorage(string credentialFile)
        {
            // EmulatorOrProduction uses the emulator when STORAGE_EMULATOR_HOST is set and
            // production otherwise. The credential file is only set for production.
            var builder = new StorageClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction };
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STORAGE_EMULATOR_HOST")))
            {
                builder.CredentialsPath = credentialFile;
            }
            client = builder.Build();
        }

        bool IStorageDirectory.Exists(string path)
        {
            var (bucket, key) = CPath.Split(path);
            return Call(bucket, () => client.ListObjects(bucket, Folder(key)).Any());
        }

        /// <summary>
        /// Folders need no object of their own; the bucket must exist.
        /// </summary>
        public void CreateDirectory(string path)
        {
            var (bucket, _) = CPath.Split(path);
            // Only proves the bucket exists, throwing through Call when it does not.
            Call(bucket, () => client.GetBucket(bucket));
        }

        public void Delete(string path, bool recursive)
        {
            var (bucket, key) = CPath.Split(path);
            var objects = Call(bucket, () => client.ListObjects(bucket, Folder(key)).ToList());
            // This storage writes no folder object, so any object under the prefix is content and
            // a non-recursive delete fails.
            if (!recursive && objects.Count > 0)
            {
                throw new IOException($"folder '{path}' is not empty");
            }
            foreach (var o in objects)
            {
                // One call per object; a failure part-way leaves the objects after it in place.
                Call(bucket, () => { client.DeleteObject(bucket, o.Name); return o; });
            }
        }

        bool IStorageFile.Exists(string path)
        {
            var (bucket, key) = CPath.Split(path);
            try
            {
                // When Call turns a missing bucket into DirectoryNotFoundException, this throws
                // instead of returning false. Only a missing object gives false.
                Call(bucket, () => client.GetObject(bucket, key));
                return true;
            }
            catch (GoogleApiException exception) when (exception.HttpStatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public void Download(string source, string destination)
        {
            var (bucket, key) = CPath.Split(source);
            // The destination is created before the download, so a failed download leaves an empty
            // or partial file there.
            using var file = File.Create(destination);
            Call(bucket, () => client.DownloadObject(bucket, key, file));
        }

        public void Upload(string source, string destination)
        {
            var (bucket, key) = CPath.Split(destination);
            using var file = File.OpenRead(source);
            // No content type is given for the object.
            Call(bucket, () => client.UploadObject(bucket, key, null, file));
        }

        /// <summary>
        /// "docs" gives "docs/". The root gives null, which lists without a prefix.
        /// </summary>
        private static string Folder(string key) => key.Length == 0 ? null : key + "/";

        /// <summary>
        /// Runs a storage call, with clear messages for refused credentials and a missing bucket.
        /// </summary>
        private static T Call<T>(string bucket, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (GoogleApiException exception) when (exception.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException($"access to bucket '{bucket}' was refused: {exception.Message}", exception);
            }
            catch (GoogleApiException exception) when (exception.HttpStatusCode == HttpStatusCode.NotFound && exception.Message.Contains("bucket", StringComparison.OrdinalIgnoreCase))
            {
                throw new DirectoryNotFoundException($"bucket '{bucket}' does not exist", exception);
            }
        }
    }
}
