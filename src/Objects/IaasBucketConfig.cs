namespace HookVirtualizationAmazon.Objects
{
    /// <summary>
    /// Where a file sits in an S3 bucket, the keys to reach it and where to write it locally.
    /// </summary>
    public class IaasBucketConfig
    {
        public string BucketName { get; set; }

        public string FileName { get; set; }

        public string ExtensionType { get; set; }

        public string FilePath { get; set; }

        public string AccessId { get; set; }

        public string SecretKey { get; set; }
    }
}
