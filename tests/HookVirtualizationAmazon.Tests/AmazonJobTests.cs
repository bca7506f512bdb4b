/*
 * Each Amazon job runs through the provider's IVirtualization members with the fixture's Config
 * plus a JSON object built from an anonymous object. Each test then checks the effect with the
 * fixture's EC2 and S3 clients. Several tests change the shared Windows instance (instance type,
 * root volume size, a root volume made from a snapshot, stop and start), and xUnit fixes no order.
 * So each test asserts only on what its own job changed. Machine jobs answer with JSON that
 * Succeeded checks for IsSuccess; the bucket jobs return a bool and out strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3.Model;
using Filter = Amazon.EC2.Model.Filter;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    /// <summary>Every Amazon job against the AWS stand-in (run under stubs/stand-ins.sh).</summary>
    public class AmazonJobTests : IClassFixture<AmazonCloud>
    {
        private readonly AmazonCloud cloud;

        public AmazonJobTests(AmazonCloud cloud) => this.cloud = cloud;

        /// <summary>
        /// Property names of the anonymous object become JSON keys, so new { cloud.InstanceId }
        /// sends {"InstanceId": "..."}.
        /// </summary>
        private JObject Machine(Func<string, string, string> job, object machine) =>
            JObject.Parse(job(cloud.Config, JObject.FromObject(machine).ToString()));

        /// <summary>
        /// The whole result goes into the failure message, so its error fields show when the test
        /// fails.
        /// </summary>
        private static void Succeeded(JObject result) => Assert.True((bool)result["IsSuccess"], result.ToString());

        [Fact]
        public void AccountFormListsRegionsSecurityGroupsAndSubnets()
        {
            foreach (var step in new[] { "ValidateCredentials", "LoadRegionsDetail" })
            {
                // Both steps must return the complete form, with the same error code and IsLast
                // set.
                var form = JObject.Parse(cloud.Amazon.GetConfigurationMetaData(AmazonCloud.Account(step), out var errorCode));
                Assert.Equal("91000171", errorCode);
                Assert.True((bool)form["IsLast"]);
                // Reads the comma-separated Value of the control with that SystemName. Single
                // throws if the control is missing or doubled.
                string Options(string name) => (string)form["Controls"].Single(c => (string)c["SystemName"] == name)["Value"];
                if (step == "ValidateCredentials")
                {
                    // Region options have the form "value|label". Only the ValidateCredentials
                    // step is checked for the region list.
                    Assert.Contains(AmazonCloud.Region + "|us-east-1", Options("region").Split(','));
                }
                Assert.True(Options("securitygroup").Split(',').Length > 1);
                // The first subnet option must look like "subnet-x|subnet-x(172.31.N.0/20)".
                Assert.Matches(@"^subnet-\w+\|subnet-\w+\(172\.31\.\d+\.0/20\)(,|$)", Options("subnet"));
                Assert.True(Options("subnet").Split(',').Length > 1);
            }
        }

        [Fact]
        public async Task AddVirtualMachineRunsTaggedInstanceWithElasticIp()
        {
            // A Linux image with a 20 GB disk and no key pair.
            var added = cloud.Launch(AmazonCloud.LinuxAmi, 20);
            Succeeded(added);
            var instance = await cloud.Instance((string)added["aws_server_id"]);
            Assert.Equal(InstanceStateName.Running, instance.State.Name);
            Assert.Equal("web01", instance.Tags.Single(t => t.Key == "Name").Value);
            Assert.Equal("alice", instance.Tags.Single(t => t.Key == "Owner").Value);
            var root = await cloud.RootVolume(instance.InstanceId);
            Assert.Equal(20, root.Size);
            Assert.Contains(root.Tags, t => t.Key == "Owner" && t.Value == "alice");
            // Looks up the Elastic IP by the address the job returned; Single throws unless
            // exactly one matches.
            var address = (await cloud.Ec2.DescribeAddressesAsync(new DescribeAddressesRequest { PublicIps = new() { (string)added["ip_address"] } })).Addresses.Single();
            Assert.Equal(instance.InstanceId, address.InstanceId);

            // An instance that ends terminated instead of running fails the job and gets no address.
            async Task<string[]> InstanceIds() => (await cloud.Ec2.DescribeInstancesAsync(new DescribeInstancesRequest())).Reservations.SelectMany(r => r.Instances).Select(i => i.InstanceId).ToArray();
            var known = await InstanceIds();
            // The launch runs on a worker thread so this loop can catch its new instance by
            // diffing instance IDs against those known before. The loop ends when a new ID appears
            // or the launch returns.
            var launch = Task.Run(() => cloud.Launch(AmazonCloud.LinuxAmi, 20));
            string failed = null;
            while (failed == null && !launch.IsCompleted)
            {
                failed = (await InstanceIds()).Except(known).FirstOrDefault();
            }
            await cloud.Ec2.TerminateInstancesAsync(new TerminateInstancesRequest { InstanceIds = new() { failed } });
            // The 60-second wait bounds a job that keeps polling the terminated instance. Only
            // after it does the test read launch.Result.
            Assert.True(launch.Wait(TimeSpan.FromSeconds(60)), "AddVirtualMachine still waits for the terminated instance");
            Assert.False((bool)launch.Result["IsSuccess"]);
            // A failed launch reports an empty string, not null, for ip_address.
            Assert.Equal("", (string)launch.Result["ip_address"]);
        }

        [Fact]
        public async Task DeleteVirtualMachineTerminatesAndReleasesAddress()
        {
            var added = cloud.Launch(AmazonCloud.LinuxAmi, 20);
            var result = Machine(cloud.Amazon.DeleteVirtualMachine, new { InstanceId = (string)added["aws_server_id"] });
            Succeeded(result);
            Assert.Equal(InstanceStateName.Terminated, (await cloud.Instance((string)added["aws_server_id"])).State.Name);
            var addresses = (await cloud.Ec2.DescribeAddressesAsync(new DescribeAddressesRequest())).Addresses;
            // A released address no longer appears in the account's address list.
            Assert.DoesNotContain(addresses, a => a.PublicIp == (string)added["ip_address"]);
        }

        [Fact]
        public async Task EditVirtualMachineChangesInstanceType()
        {
            // This changes the shared instance, so other tests may later see t2.small.
            Succeeded(Machine(cloud.Amazon.EditVirtualMachine, new { cloud.InstanceId, InstanceType = "t2.small" }));
            Assert.Equal(InstanceType.T2Small, (await cloud.Instance(cloud.InstanceId)).InstanceType);
        }

        [Fact]
        public async Task ExpandHardDiskGivesLargerRootVolume()
        {
            // The size is sent as the string "45", which grows the 30 GB launch disk. The new root
            // volume must carry the Name tag from MachineName.
            Succeeded(Machine(cloud.Amazon.ExpandHardDisk, new { cloud.InstanceId, HardDriveSize = "45", MachineName = "web01", OwnerName = "alice" }));
            var root = await cloud.RootVolume(cloud.InstanceId);
            Assert.Equal(45, root.Size);
            Assert.Contains(root.Tags, t => t.Key == "Name" && t.Value == "web01");
        }

        private string Snapshot()
        {
            var result = Machine(cloud.Amazon.TakeSnapshot, new { cloud.InstanceId, MachineName = "web01", OwnerName = "alice" });
            Succeeded(result);
            // The key is snapShotId with that casing.
            return (string)result["snapShotId"];
        }

        /// <summary>
        /// Filtering on snapshot-id yields an empty list for a deleted snapshot, where listing it
        /// by ID would fail. That is why DeleteSnapshotRemovesIt can assert null.
        /// </summary>
        private async Task<Snapshot> Describe(string snapshotId) =>
            (await cloud.Ec2.DescribeSnapshotsAsync(new DescribeSnapshotsRequest { Filters = new() { new Filter("snapshot-id", new() { snapshotId }) } })).Snapshots.SingleOrDefault();

        [Fact]
        public async Task TakeSnapshotGivesCompletedTaggedSnapshot()
        {
            var snapshot = await Describe(Snapshot());
            // Completed means the job waited for the snapshot to finish.
            Assert.Equal(SnapshotState.Completed, snapshot.State);
            // The snapshot must come from the instance's current root volume.
            Assert.Equal((await cloud.RootVolume(cloud.InstanceId)).VolumeId, snapshot.VolumeId);
            Assert.Contains(snapshot.Tags, t => t.Key == "Owner" && t.Value == "alice");
        }

        [Fact]
        public async Task ApplySnapshotPutsRootVolumeMadeFromIt()
        {
            var snapshotId = Snapshot();
            var oldRoot = await cloud.RootVolume(cloud.InstanceId);
            // Applying the snapshot must swap in a new root volume whose SnapshotId is that
            // snapshot.
            Succeeded(Machine(cloud.Amazon.ApplySnapshot, new { cloud.InstanceId, SnapshotId = snapshotId }));
            var root = await cloud.RootVolume(cloud.InstanceId);
            Assert.Equal(snapshotId, root.SnapshotId);
            Assert.NotEqual(oldRoot.VolumeId, root.VolumeId);
        }

        [Fact]
        public async Task DeleteSnapshotRemovesIt()
        {
            var snapshotId = Snapshot();
            var result = Machine(cloud.Amazon.DeleteSnapshot, new { SnapshotId = snapshotId });
            Succeeded(result);
            // A successful delete also reports this fixed code.
            Assert.Equal("71100261", (string)result["ErrorCode"]);
            Assert.Null(await Describe(snapshotId));
        }

        [Fact]
        public async Task CreateKeyPairReturnsPemOfNewPair()
        {
            var name = AmazonCloud.Unique("pair");
            var result = Machine(cloud.Amazon.CreateKeyPair, new { PairName = name });
            Succeeded(result);
            using var rsa = RSA.Create();
            // ImportFromPem throws unless PemKey is a PEM private key; this is the test's check on
            // the key.
            rsa.ImportFromPem((string)result["PemKey"]);
            Assert.Contains((await cloud.Ec2.DescribeKeyPairsAsync(new DescribeKeyPairsRequest())).KeyPairs, k => k.KeyName == name);
        }

        [Fact]
        public void GetImageInfoReportsPlatformAndDiskSize()
        {
            var result = Machine(cloud.Amazon.GetImageInfo, new { IaasRefId = AmazonCloud.WindowsAmi });
            Succeeded(result);
            Assert.Equal("Windows", (string)result["OsType"], ignoreCase: true);
            // The disk size comes back as a string.
            Assert.Equal("15", (string)result["HardDiskSize"]);
        }

        [Fact]
        public async Task StopStartAndRebootChangeOrKeepState()
        {
            // Stop, start and reboot run in this order, so each state check follows its own job.
            Succeeded(Machine(cloud.Amazon.StopVirtualMachine, new { cloud.InstanceId }));
            Assert.Equal(InstanceStateName.Stopped, (await cloud.Instance(cloud.InstanceId)).State.Name);
            Succeeded(Machine(cloud.Amazon.StartVirtualMachine, new { cloud.InstanceId }));
            Assert.Equal(InstanceStateName.Running, (await cloud.Instance(cloud.InstanceId)).State.Name);
            Succeeded(Machine(cloud.Amazon.RebootVirtualMachine, new { cloud.InstanceId }));
            Assert.Equal(InstanceStateName.Running, (await cloud.Instance(cloud.InstanceId)).State.Name);
        }

        [Fact]
        public async Task WindowsPasswordDecryptsWithKeyPairAndLinuxHasNone()
        {
            var machine = new { cloud.InstanceId, PrivateKey = cloud.PemKey };
            var first = Machine(cloud.Amazon.GetWindwosAdministratorPassword, machine);
            Succeeded(first);
            Assert.False(string.IsNullOrEmpty((string)first["Password"]));
            // A second call must decrypt to the same password.
            Assert.Equal((string)first["Password"], (string)Machine(cloud.Amazon.GetWindwosAdministratorPassword, machine)["Password"]);

            // Launched directly through the SDK with no key pair, so the job has no password to
            // decrypt. A null or empty Password are both accepted.
            var linux = await cloud.Ec2.RunInstancesAsync(new RunInstancesRequest(AmazonCloud.LinuxAmi, 1, 1));
            var result = Machine(cloud.Amazon.GetWindwosAdministratorPassword, new { linux.Reservation.Instances[0].InstanceId, PrivateKey = cloud.PemKey });
            Assert.False((bool)result["IsSuccess"]);
            Assert.Equal("", (string)result["Password"] ?? "");
        }

        [Fact]
        public async Task GetVMStatusReportsStateName()
        {
            var result = Machine(cloud.Amazon.GetVMStatus, new { cloud.InstanceId });
            Succeeded(result);
            // The job's State must equal the EC2 state name, for example "running".
            Assert.Equal((await cloud.Instance(cloud.InstanceId)).State.Name.Value, (string)result["State"]);
        }

        /// <summary>
        /// Creates a new bucket holding one object, report.zip, whose 14-character body gives size
        /// "14". The JSON keys match IaasBucketConfig's properties. The tests pass FileName
        /// "report", and the job finds the object with the .zip extension.
        /// </summary>
        private async Task<JObject> Bucket(string fileName)
        {
            var bucket = AmazonCloud.Unique("backups-");
            await cloud.S3.PutBucketAsync(bucket);
            await cloud.S3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "report.zip", ContentBody = "nightly backup" });
            return new JObject
            {
                ["BucketName"] = bucket, ["FileName"] = fileName, ["ExtensionType"] = ".zip",
                ["FilePath"] = Path.GetTempPath(), ["AccessId"] = "AKIDEXAMPLE", ["SecretKey"] = "secret"
            };
        }

        [Fact]
        public async Task IsIaaSBucketFileExistGivesSizeAndTimeOrFalse()
        {
            var config = await Bucket("report");
            Assert.True(cloud.Amazon.IsIaaSBucketFileExist(config.ToString(), out var time, out var size));
            Assert.Equal("14", size);
            Assert.True(DateTime.TryParse(time, out _));
            config["FileName"] = "missing";
            Assert.False(cloud.Amazon.IsIaaSBucketFileExist(config.ToString(), out _, out size));
            // A missing object gives false and an empty size string, not null.
            Assert.Equal("", size);
        }

        [Fact]
        public async Task FetchIaaSBucketFileWritesObjectToPath()
        {
            var config = await Bucket("report");
            // The trailing "/" matters because the test reads FilePath joined directly to
            // "report.zip".
            config["FilePath"] = Directory.CreateTempSubdirectory().FullName + "/";
            Assert.True(cloud.Amazon.FetchIaaSBucketFile(config.ToString(), out _));
            Assert.Equal("nightly backup", File.ReadAllText((string)config["FilePath"] + "report.zip"));
        }

        [Fact]
        public void ErrorPathsReportTheirCodes()
        {
            // An unknown image gives 91000090. An 8 GB disk for LinuxAmi, which launches at 20 GB
            // above, gives 91000110.
            Assert.Equal("91000090", (string)cloud.Launch("ami-00000000", 30)["ErrorCode"]);
            Assert.Equal("91000110", (string)cloud.Launch(AmazonCloud.LinuxAmi, 8)["ErrorCode"]);
            // Differs from Account only in a bare region value without the endpoint part, which
            // the test expects to fail with 91000150.
            var form = Host.Form("ValidateCredentials", "accesskeyid", "AKIDEXAMPLE", "secretaccesskey", "secret", "region", "us-east-1");
            cloud.Amazon.GetConfigurationMetaData(form, out var errorCode);
            Assert.Equal("91000150", errorCode);
        }
    }
}
