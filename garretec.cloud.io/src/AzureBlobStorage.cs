namespace garretec.cloud.io.AzureStorage
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using global::Azure;
    using global::Azure.Storage;
    using global::Azure.Storage.Blobs;
    using global::Azure.Storage.Blobs.Models;

    /// <summary>
    /// Storage in Azure blob containers, for paths such as az://container/folder/file. A folder is
    /// the prefix of its blobs.
    /// </summary>
    public class AzureBlobStorage : IStorageDirectory, IStorageFile
    {
        private const string DefaultEndpointSuffix = "core.windows.net";
        private readonly BlobServiceClient client;

        /// <summary>
        /// The account's blob service at https://account.blob.suffix, the suffix by default
        /// core.windows.net. A suffix may name its scheme (http://...); one that is an address or
        /// localhost, as an emulator's, takes the account into the path.
        /// </summary>
        public AzureBlobStorage(string accountName, string accountKey, string endpointSuffix)
        {
            var suffix = string.IsNullOrEmpty(endpointSuffix) ? DefaultEndpointSuffix : endpointSuffix;
            var scheme = suffix.Contains("://") ? suffix[..suffix.IndexOf("://")] : "https";
            var host = suffix.Contains("://") ? suffix[(suffix.IndexOf("://") + 3)..].TrimEnd('/') : suffix;
            var hostName = host.Split(':')[0];
            var serviceUri = IPAddress.TryParse(hostName, out _) || hostName == "localhost"
                ? new Uri($"{scheme}://{host}/{accountName}")
                : new Uri($"{scheme}://{accountName}.blob.{host}");
            client = new BlobServiceClient(serviceUri, new StorageSharedKeyCredential(accountName, accountKey));
        }

        bool IStorageDirectory.Exists(string path)
        {
            var (container, key) = CPath.Split(path);
            return Call(container, () => client.GetBlobContainerClient(container).GetBlobs(new GetBlobsOptions { Prefix = Folder(key) }).Any());
        }

        /// <summary>
        /// Folders need no blob of their own; the container must exist.
        /// </summary>
        public void CreateDirectory(string path)
        {
            var (container, _) = CPath.Split(path);
            Call(container, () => client.GetBlobContainerClient(container).GetProperties());
        }

        public void Delete(string path, bool recursive)
        {
            var (container, key) = CPath.Split(path);
            var containerClient = client.GetBlobContainerClient(container);
            var blobs = Call(container, () => containerClient.GetBlobs(new GetBlobsOptions { Prefix = Folder(key) }).ToList());
            if (!recursive && blobs.Count > 0)
            {
                throw new IOException($"folder '{path}' is not empty");
            }
            foreach (var blob in blobs)
            {
                Call(container, () => containerClient.DeleteBlob(blob.Name));
            }
        }

        bool IStorageFile.Exists(string path)
        {
            var (container, key) = CPath.Split(path);
            return Call(container, () => client.GetBlobContainerClient(container).GetBlobClient(key).Exists().Value);
        }

        public void Download(string source, string destination)
        {
            var (container, key) = CPath.Split(source);
            Call(container, () => client.GetBlobContainerClient(container).GetBlobClient(key).DownloadTo(destination));
        }

        public void Upload(string source, string destination)
        {
            var (container, key) = CPath.Split(destination);
            Call(container, () => client.GetBlobContainerClient(container).GetBlobClient(key).Upload(source, true));
        }

        private static string Folder(string key) => key.Length == 0 ? null : key + "/";

        /// <summary>
        /// Runs a storage call, with clear messages for a refused key and a missing container.
        /// </summary>
        private static T Call<T>(string container, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (RequestFailedException exception) when (exception.Status == (int)HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException($"access to the storage account was refused: {exception.ErrorCode}", exception);
            }
            catch (RequestFailedException exception) when (exception.ErrorCode == BlobErrorCode.ContainerNotFound)
            {
                throw new DirectoryNotFoundException($"container '{container}' does not exist", exception);
            }
        }
    }
}
