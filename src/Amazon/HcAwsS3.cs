/*
 * Reads objects from Amazon S3 with a fixed pair of credentials. IsIaaSBucketFileExist checks for
 * a key by listing the bucket with it as a prefix and reports the object's last-modified time and
 * size through ref strings. FetchIaaSBucketFile downloads one object into a local folder,
 * replacing any file already there. Each call creates and disposes its own client, which uses the
 * SDK's default region.
 */
#region NameSpaces

using System.IO;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

#endregion

namespace HookVirtualizationAmazon.Amazon
{
    /// <summary>
    ///     Summary description for HcAws.
    /// </summary>
    public class HcAwsS3
    {
        private string accessKeyId;
        private string secretAccessKey;

        /// <summary>
        ///     Initializes a new instance of the <see cref="HcAwsS3" /> class.
        ///     Initializes a new instance of the HcAwsS3 class.
        /// </summary>
        public HcAwsS3(string secretAccessKey, string accessKeyId)
        {
            // The secret key comes first in the parameters, as in HcAwsEC2, and
            // GetAmazonCredentials puts the two back in BasicAWSCredentials' order.
            this.secretAccessKey = secretAccessKey;
            this.accessKeyId = accessKeyId;
            // SDK v4 leaves request and response collections null unless told otherwise.
            AWSConfigs.InitializeCollections = true;
        }

        #region User

        public BasicAWSCredentials GetAmazonCredentials()
        {
            return new BasicAWSCredentials(accessKeyId, secretAccessKey);
        }

        public AmazonS3Client GetAmazonS3Client()
        {
            return new AmazonS3Client(GetAmazonCredentials());
        }

        public bool IsIaaSBucketFileExist(string bucketName, string fileName,
                                          ref string modificationTime, ref string filesize)
        {
            using AmazonS3Client amazonS3Client = GetAmazonS3Client();
            var listObjectsRequest = new ListObjectsRequest
                                     {
                                         BucketName = bucketName,
                                         Prefix = fileName
                                     };
            ListObjectsResponse listObjectsResponse = amazonS3Client.ListObjects(listObjectsRequest);
            // Prefix matching means fileName "a.vhd" also matches "a.vhd.bak". The loop below
            // leaves the ref values from the last key listed, which is "a.vhd.bak" here, since S3
            // lists keys in ascending order. When nothing matches, the ref values are left
            // untouched.
            if (listObjectsResponse.S3Objects.Count == 0)
            {
                return false;
            }
            foreach (S3Object s3Object in listObjectsResponse.S3Objects)
            {
                modificationTime = s3Object.LastModified.ToString();
                filesize = s3Object.Size.ToString();
            }
            return true;
        }

        public bool FetchIaaSBucketFile(string bucketName, string fileName, string filePath)
        {
            bool success = false;
            using AmazonS3Client amazonS3Client = GetAmazonS3Client();
            var getObjectRequest = new GetObjectRequest
                                   {
                                       BucketName = bucketName,
                                       Key = fileName
                                   };
            GetObjectResponse getObjectResponse = amazonS3Client.GetObject(getObjectRequest);
            try
            {
                // The path is plain concatenation, so filePath needs a trailing separator:
                // "C:\data\" plus "a.vhd" gives "C:\data\a.vhd", while "C:\data" would give
                // "C:\dataa.vhd". An existing file is deleted first so that the download replaces
                // it.
                string path = filePath + fileName;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                if (!File.Exists(path))
                {
                    getObjectResponse.WriteResponseStreamToFile(path);
                    success = true;
                }
            }
            finally
            {
                if (getObjectResponse != null)
                {
                    getObjectResponse.Dispose();
                }
            }
            return success;
        }

        #endregion
    }
}
