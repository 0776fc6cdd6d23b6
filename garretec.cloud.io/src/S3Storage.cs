/*
 * Maps the storage interfaces onto S3 with the SDK's async calls, blocking on .Result. Call
 * unwraps the AggregateException that .Result throws, so callers catch AmazonS3Exception directly,
 * and it turns NoSuchBucket into DirectoryNotFoundException. A folder is the prefix key + "/" and
 * may also have its own empty marker object of that name, which CreateDirectory writes.
 */
namespace garretec.cloud.io.AmazonS3
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Amazon.Runtime;
    using Amazon.S3;
    using Amazon.S3.Model;

    /// <summary>
    /// Storage in S3 buckets, for paths such as s3://bucket/folder/file. A folder is the prefix of
    /// its objects.
    /// </summary>
    public class S3Storage : IStorageDirectory, IStorageFile
    {
        private readonly AmazonS3Client client;

        /// <summary>
        /// A NullS3Credential takes the SDK's own credential chain (IAM roles, profile, environment).
        /// </summary>
        public S3Storage(S3Configuration configuration, S3Credential credential)
        {
            // ServiceUrl comes from the configuration, which GetIo sets from a custom storage URL
            // when one is given.
            var config = new AmazonS3Config
            {
                ServiceURL = configuration.ServiceUrl,
                ForcePathStyle = true,
                AuthenticationRegion = "us-east-1",
                Timeout = TimeSpan.FromMilliseconds(configuration.TimeoutMs),
            };
            // Keys are only used when a real credential is given.
            client = credential is NullS3Credential
                ? new AmazonS3Client(config)
                : new AmazonS3Client(new BasicAWSCredentials(credential.AccessKey, credential.SecretKey), config);
        }

        bool IStorageDirectory.Exists(string path)
        {
            var (bucket, key) = CPath.Split(path);
            return Call(bucket, () => client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = Folder(key), MaxKeys = 1 }).Result.KeyCount > 0);
        }

        /// <summary>
        /// Puts the folder's marker object, so an empty folder exists too. A bucket's root has no
        /// marker: the bucket need only exist.
        /// </summary>
        public void CreateDirectory(string path)
        {
            var (bucket, key) = CPath.Split(path);
            // At a bucket's root, listing one key only proves the bucket exists, throwing through
            // Call when it does not.
            if (key.Length == 0)
            {
                Call(bucket, () => client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, MaxKeys = 1 }).Result);
                return;
            }
            // An empty object named key + "/", for example "docs/".
            Call(bucket, () => client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = Folder(key), ContentBody = "" }).Result);
        }

        public void Delete(string path, bool recursive)
        {
            var (bucket, key) = CPath.Split(path);
            // `?? new()` covers a listing that returns no S3Objects collection.
            var objects = Call(bucket, () => client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = Folder(key) }).Result.S3Objects) ?? new();
            if (!recursive && objects.Any(o => o.Key != Folder(key)))
            {
                throw new IOException($"folder '{path}' is not empty");
            }
            foreach (var o in objects)
            {
                // One call per object, the marker included.
                Call(bucket, () => client.DeleteObjectAsync(bucket, o.Key).Result);
            }
        }

        bool IStorageFile.Exists(string path)
        {
            var (bucket, key) = CPath.Split(path);
            try
            {
                // Call rethrows the inner AmazonS3Exception, which is what the not-found filter
                // below catches.
                Call(bucket, () => client.GetObjectMetadataAsync(bucket, key).Result);
                return true;
            }
            catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public void Download(string source, string destination)
        {
            var (bucket, key) = CPath.Split(source);
            // The object is fetched before the destination is created, so a missing object leaves
            // no file. The response is disposed after the copy, closing its stream.
            using var response = Call(bucket, () => client.GetObjectAsync(bucket, key).Result);
            using var file = File.Create(destination);
            response.ResponseStream.CopyTo(file);
        }

        public void Upload(string source, string destination)
        {
            var (bucket, key) = CPath.Split(destination);
            // The SDK reads the upload from the file path itself.
            Call(bucket, () => client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, FilePath = source }).Result);
        }

        /// <summary>
        /// The root gives "" rather than null: an empty prefix, which lists the whole bucket.
        /// </summary>
        private static string Folder(string key) => key.Length == 0 ? "" : key + "/";

        /// <summary>
        /// Runs an S3 call, with the SDK's own exception and a clear message for a missing bucket.
        /// </summary>
        private static T Call<T>(string bucket, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (AggregateException exception) when (exception.InnerException is AmazonS3Exception s3Exception)
            {
                if (s3Exception.ErrorCode == "NoSuchBucket")
                {
                    throw new DirectoryNotFoundException($"bucket '{bucket}' does not exist", s3Exception);
                }
                throw s3Exception;
            }
        }
    }
}
