/*
 * Holds the access key, secret key and default bucket for S3 calls; NullS3Credential adds nothing
 * to its base.
 */
namespace garretec.cloud.io.AmazonS3
{
    public class NullS3Credential : S3Credential
    {
        public NullS3Credential()
        {
        }
    }

    public class S3Credential 
    {
        public S3Credential()
        {
            // Only the bucket gets a starting value here; both keys stay null until assigned.
            DefaultBucket = "";
        }

        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string DefaultBucket { get; set; }
    }
}
