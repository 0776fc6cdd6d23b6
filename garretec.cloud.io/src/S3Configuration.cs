/*
 * Holds the S3 service endpoint and timeout settings, defaulting to the public S3 endpoint.
 */
namespace garretec.cloud.io.AmazonS3
{
    public class S3Configuration
    {
        public S3Configuration()
        {
            ServiceUrl = "https://s3.amazonaws.com";
            // 300000 milliseconds is five minutes; both timeouts share this default.
            ReadWriteTimeoutMs = 300000;
            TimeoutMs = 300000;
        }
        public string ServiceUrl { get; set; }
        public int ReadWriteTimeoutMs { get; set; }
        public int TimeoutMs { get; set; }
    }
}
