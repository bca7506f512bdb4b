// Part of the AWSSDK.Sync stand-in: AWS SDK v4's .NET 10 build offers S3 calls only as async
// methods. Each method here is one synchronous call that the plug-in makes, handed on to the v4
// async call and waited for. It sits in namespace Amazon.S3 so that the plug-in's own
// `using Amazon.S3;` finds it.
using Amazon.S3.Model;

namespace Amazon.S3
{
    public static class S3SyncExtensions
    {
        public static ListObjectsResponse ListObjects(this IAmazonS3 client, ListObjectsRequest request) =>
            client.ListObjectsAsync(request).GetAwaiter().GetResult();

        public static GetObjectResponse GetObject(this IAmazonS3 client, GetObjectRequest request) =>
            client.GetObjectAsync(request).GetAwaiter().GetResult();

        /// <summary>Writes the object's bytes to filePath, replacing any file there.</summary>
        public static void WriteResponseStreamToFile(this GetObjectResponse response, string filePath) =>
            response.WriteResponseStreamToFileAsync(filePath, false, default).GetAwaiter().GetResult();
    }
}
