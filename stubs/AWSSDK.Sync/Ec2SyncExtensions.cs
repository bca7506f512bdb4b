// Part of the AWSSDK.Sync stand-in: AWS SDK v4's .NET 10 build offers EC2 calls only as async
// methods. Each method here is one synchronous call that the plug-in makes, handed on to the v4
// async call and waited for. It sits in namespace Amazon.EC2 so that the plug-in's own
// `using Amazon.EC2;` finds it.
using System;
using System.Security.Cryptography;
using System.Text;
using Amazon.EC2.Model;

namespace Amazon.EC2
{
    public static class Ec2SyncExtensions
    {
        public static AllocateAddressResponse AllocateAddress(this IAmazonEC2 client) =>
            client.AllocateAddressAsync(new AllocateAddressRequest()).GetAwaiter().GetResult();

        public static AssociateAddressResponse AssociateAddress(this IAmazonEC2 client, AssociateAddressRequest request) =>
            client.AssociateAddressAsync(request).GetAwaiter().GetResult();

        public static AttachVolumeResponse AttachVolume(this IAmazonEC2 client, AttachVolumeRequest request) =>
            client.AttachVolumeAsync(request).GetAwaiter().GetResult();

        public static CreateKeyPairResponse CreateKeyPair(this IAmazonEC2 client, CreateKeyPairRequest request) =>
            client.CreateKeyPairAsync(request).GetAwaiter().GetResult();

        public static CreateSnapshotResponse CreateSnapshot(this IAmazonEC2 client, CreateSnapshotRequest request) =>
            client.CreateSnapshotAsync(request).GetAwaiter().GetResult();

        public static CreateTagsResponse CreateTags(this IAmazonEC2 client, CreateTagsRequest request) =>
            client.CreateTagsAsync(request).GetAwaiter().GetResult();

        public static CreateVolumeResponse CreateVolume(this IAmazonEC2 client, CreateVolumeRequest request) =>
            client.CreateVolumeAsync(request).GetAwaiter().GetResult();

        public static DeleteSnapshotResponse DeleteSnapshot(this IAmazonEC2 client, DeleteSnapshotRequest request) =>
            client.DeleteSnapshotAsync(request).GetAwaiter().GetResult();

        public static DeleteVolumeResponse DeleteVolume(this IAmazonEC2 client, DeleteVolumeRequest request) =>
            client.DeleteVolumeAsync(request).GetAwaiter().GetResult();

        public static DescribeAddressesResponse DescribeAddresses(this IAmazonEC2 client, DescribeAddressesRequest request) =>
            client.DescribeAddressesAsync(request).GetAwaiter().GetResult();

        public static DescribeImagesResponse DescribeImages(this IAmazonEC2 client, DescribeImagesRequest request) =>
            client.DescribeImagesAsync(request).GetAwaiter().GetResult();

        public static DescribeInstancesResponse DescribeInstances(this IAmazonEC2 client, DescribeInstancesRequest request) =>
            client.DescribeInstancesAsync(request).GetAwaiter().GetResult();

        public static DescribeRegionsResponse DescribeRegions(this IAmazonEC2 client, DescribeRegionsRequest request) =>
            client.DescribeRegionsAsync(request).GetAwaiter().GetResult();

        public static DescribeSecurityGroupsResponse DescribeSecurityGroups(this IAmazonEC2 client, DescribeSecurityGroupsRequest request) =>
            client.DescribeSecurityGroupsAsync(request).GetAwaiter().GetResult();

        public static DescribeSnapshotsResponse DescribeSnapshots(this IAmazonEC2 client, DescribeSnapshotsRequest request) =>
            client.DescribeSnapshotsAsync(request).GetAwaiter().GetResult();

        public static DescribeSubnetsResponse DescribeSubnets(this IAmazonEC2 client) =>
            client.DescribeSubnetsAsync(new DescribeSubnetsRequest()).GetAwaiter().GetResult();

        public static DescribeVolumesResponse DescribeVolumes(this IAmazonEC2 client, DescribeVolumesRequest request) =>
            client.DescribeVolumesAsync(request).GetAwaiter().GetResult();

        public static DetachVolumeResponse DetachVolume(this IAmazonEC2 client, DetachVolumeRequest request) =>
            client.DetachVolumeAsync(request).GetAwaiter().GetResult();

        public static DisassociateAddressResponse DisassociateAddress(this IAmazonEC2 client, DisassociateAddressRequest request) =>
            client.DisassociateAddressAsync(request).GetAwaiter().GetResult();

        public static GetPasswordDataResponse GetPasswordData(this IAmazonEC2 client, GetPasswordDataRequest request) =>
            client.GetPasswordDataAsync(request).GetAwaiter().GetResult();

        public static ModifyInstanceAttributeResponse ModifyInstanceAttribute(this IAmazonEC2 client, ModifyInstanceAttributeRequest request) =>
            client.ModifyInstanceAttributeAsync(request).GetAwaiter().GetResult();

        public static RebootInstancesResponse RebootInstances(this IAmazonEC2 client, RebootInstancesRequest request) =>
            client.RebootInstancesAsync(request).GetAwaiter().GetResult();

        public static ReleaseAddressResponse ReleaseAddress(this IAmazonEC2 client, ReleaseAddressRequest request) =>
            client.ReleaseAddressAsync(request).GetAwaiter().GetResult();

        public static RunInstancesResponse RunInstances(this IAmazonEC2 client, RunInstancesRequest request) =>
            client.RunInstancesAsync(request).GetAwaiter().GetResult();

        public static StartInstancesResponse StartInstances(this IAmazonEC2 client, StartInstancesRequest request) =>
            client.StartInstancesAsync(request).GetAwaiter().GetResult();

        public static StopInstancesResponse StopInstances(this IAmazonEC2 client, StopInstancesRequest request) =>
            client.StopInstancesAsync(request).GetAwaiter().GetResult();

        public static TerminateInstancesResponse TerminateInstances(this IAmazonEC2 client, TerminateInstancesRequest request) =>
            client.TerminateInstancesAsync(request).GetAwaiter().GetResult();

        /// <summary>
        /// Decrypts the Windows administrator password: PasswordData is base64 text, encrypted
        /// with the key pair's public key (RSA, PKCS#1 v1.5); privateKeyPem is that key pair's
        /// private key as returned by CreateKeyPair.
        /// </summary>
        public static string GetDecryptedPassword(this GetPasswordDataResponse response, string privateKeyPem)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            var encrypted = Convert.FromBase64String(response.PasswordData.Trim());
            return Encoding.UTF8.GetString(rsa.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1));
        }
    }
}
