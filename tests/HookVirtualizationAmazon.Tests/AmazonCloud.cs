/*
 * Shared xUnit class fixture for the Amazon job tests. The provider is resolved when the fixture
 * is built. InitializeAsync then runs once before any test: it finds the default VPC, adds a
 * security group to it, and builds Config from the first security group and first subnet the
 * service lists. It then creates a key pair through the provider and launches one Windows machine
 * with it. Config, PemKey, Added and InstanceId are set only by that method. The EC2 and S3 SDK
 * clients use the same access key as Config, so tests can check what a job did.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.S3;
using HC.Common.Hooks.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    /// <summary>
    /// The AWS stand-in as the tests see it: SDK clients to check what a job did, the account
    /// configuration the host passes to the jobs, and one Windows machine launched through
    /// CreateKeyPair and AddVirtualMachine that the tests share.
    /// </summary>
    public class AmazonCloud : IAsyncLifetime
    {
        public const string Region = "ec2.us-east-1.amazonaws.com/us-east-1";
        public const string WindowsAmi = "ami-b7e93bce";
        public const string LinuxAmi = "ami-760aaa0f";

        /// <summary>
        /// Account and the bucket configuration in AmazonJobTests repeat these values as literals,
        /// so they must change together.
        /// </summary>
        private static readonly BasicAWSCredentials Keys = new BasicAWSCredentials("AKIDEXAMPLE", "secret");

        public IVirtualization Amazon { get; } = Host.Resolve("amazon");
        public AmazonEC2Client Ec2 { get; } = new AmazonEC2Client(Keys, RegionEndpoint.USEast1);
        public AmazonS3Client S3 { get; } = new AmazonS3Client(Keys, RegionEndpoint.USEast1);
        public string Config { get; private set; }
        public string PemKey { get; private set; }
        public JObject Added { get; private set; }
        public string InstanceId => (string)Added["aws_server_id"];

        /// <summary>
        /// Keeps the first 8 hex digits of a dash-free GUID, so "pair" becomes something like
        /// "pair3f2a9c1d". Group, key pair and bucket names then differ on every run.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The access key, secret and Region always come first, then any extra name/value pairs.
        /// InitializeAsync adds securitygroup and subnet with an empty step name.
        /// </summary>
        public static string Account(string stepName, params string[] more) =>
            Host.Form(stepName, new[] { "accesskeyid", Keys.GetCredentials().AccessKey, "secretaccesskey", "secret", "region", Region }.Concat(more).ToArray());

        public async Task InitializeAsync()
        {
            // Single throws unless exactly one VPC is marked default.
            var vpc = (await Ec2.DescribeVpcsAsync(new DescribeVpcsRequest())).Vpcs.Single(v => v.IsDefault == true);
            // The account-form test expects more than one security group in the listing.
            await Ec2.CreateSecurityGroupAsync(new CreateSecurityGroupRequest(Unique("web"), "web") { VpcId = vpc.VpcId });
            var groups = (await Ec2.DescribeSecurityGroupsAsync(new DescribeSecurityGroupsRequest())).SecurityGroups;
            var subnets = (await Ec2.DescribeSubnetsAsync(new DescribeSubnetsRequest())).Subnets;
            // Index 0 is whichever group and subnet the service lists first, not necessarily the
            // group just created.
            Config = Account("", "securitygroup", groups[0].GroupId, "subnet", subnets[0].SubnetId);

            var pairName = Unique("pair");
            // The PEM private key is kept so the password test can decrypt this Windows machine's
            // password.
            PemKey = (string)JObject.Parse(Amazon.CreateKeyPair(Config, new JObject { ["PairName"] = pairName }.ToString()))["PemKey"];
            Added = Launch(WindowsAmi, 30, pairName);
            // A failed launch here fails initialization, so every test in the class fails.
            Assert.True((bool)Added["IsSuccess"], Added.ToString());
        }

        /// <summary>
        /// The result is returned unchecked, so error tests can read ErrorCode. A null keyPairName
        /// is sent as JSON null.
        /// </summary>
        public JObject Launch(string ami, int hardDiskSize, string keyPairName = null) =>
            JObject.Parse(Amazon.AddVirtualMachine(Config, new JObject
            {
                ["VmIaasReferenceId"] = ami,
                ["VmIaasInstanceTypeRefId"] = "t2.micro",
                ["KeyPairName"] = keyPairName,
                ["HardDiskSize"] = hardDiskSize,
                ["OwnerName"] = "alice",
                ["MachineName"] = "web01"
            }.ToString()));

        public async Task<Instance> Instance(string instanceId) =>
            (await Ec2.DescribeInstancesAsync(new DescribeInstancesRequest { InstanceIds = new() { instanceId } })).Reservations[0].Instances[0];

        public async Task<Volume> RootVolume(string instanceId)
        {
            var instance = await Instance(instanceId);
            // The root volume is the block-device mapping whose device name equals RootDeviceName.
            var volumeId = instance.BlockDeviceMappings.Single(m => m.DeviceName == instance.RootDeviceName).Ebs.VolumeId;
            return (await Ec2.DescribeVolumesAsync(new DescribeVolumesRequest { VolumeIds = new() { volumeId } })).Volumes[0];
        }

        /// <summary>
        /// Nothing is cleaned up: instances, groups and key pairs stay.
        /// </summary>
        public Task DisposeAsync() => Task.CompletedTask;
    }
}
