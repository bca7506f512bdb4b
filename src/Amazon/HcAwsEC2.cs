/*
 * Wraps Amazon EC2 calls for one set of credentials. Every method builds a fresh EC2 client
 * through GetAmazonClient, pointed at the Endpoint of the Region passed in, then makes one request
 * or runs a short polling loop. It reduces the response to a bool, an id string, or the first
 * matching SDK object. Regions come from GetAmazonRegions, which uses the default client. The
 * snapshot and volume helpers chain as TakeSnapshot, waitForSnapshotCompletion, CreateVolume,
 * waitForVolumeCompletion, then AttachVolume, and each wait blocks the thread until the previous
 * resource is usable. Elastic addresses are handled by public IP.
 */
#region NameSpaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using HookVirtualizationAmazon.Objects;

#endregion

namespace HookVirtualizationAmazon.Amazon
{
    /// <summary>
    ///     Summary description for HcAws.
    /// </summary>
    public class HcAwsEC2
    {
        /// <summary>
        /// Both halves of the credentials are held as plain strings, and a new BasicAWSCredentials
        /// is built from them every time a client is created.
        /// </summary>
        private readonly string accessKeyId;
        private readonly string secretAccessKey;

        /// <summary>
        ///     Initializes a new instance of the <see cref="HcAwsEC2" /> class.
        /// </summary>
        public HcAwsEC2(string secretAccessKey, string accessKeyId)
        {
            // The parameters take the secret key first and the access key id second, and
            // GetAmazonCredentials puts them back in BasicAWSCredentials' order, so a caller
            // passing them the other way round builds credentials with the two values swapped.
            // AWSConfigs is static, so the setting below is process-wide and affects every SDK
            // client, not just this instance's.
            this.secretAccessKey = secretAccessKey;
            this.accessKeyId = accessKeyId;
            // SDK v4 leaves request and response collections null unless told otherwise.
            AWSConfigs.InitializeCollections = true;
        }

        #region User

        /// <summary>
        /// Nothing is cached; every call returns a new credentials object built from the same two
        /// strings.
        /// </summary>
        public BasicAWSCredentials GetAmazonCredentials()
        {
            return new BasicAWSCredentials(accessKeyId, secretAccessKey);
        }

        public AmazonEC2Client GetAmazonClient(string selectedAmazonRegionEndpoint)
        {
            AmazonEC2Client amazonEC2Client;
            if (string.IsNullOrEmpty(selectedAmazonRegionEndpoint))
            {
                amazonEC2Client = new AmazonEC2Client(GetAmazonCredentials());
            }
            else
            {
                amazonEC2Client = new AmazonEC2Client(GetAmazonCredentials(), new AmazonEC2Config
                                                                              {
                                                                                  ServiceURL =
                                                                                      "https://" +
                                                                                      selectedAmazonRegionEndpoint
                                                                              });
            }
            return amazonEC2Client;
        }

        /// <summary>
        /// Looks one image up through an image-id filter; an id that matches nothing yields an
        /// empty Images list, which this method turns into null.
        /// </summary>
        public Image AmiInfo(Region selectedRegion, string amiID)
        {
            var amazonClient = GetAmazonClient(selectedRegion.Endpoint);
            //Creating a filter for ommiting AMIs that are not required in response
            var filter = new Filter()
                         {
                             Name = "image-id",
                             Values = new List<string>()
                                          {
                                              amiID
                                          }
                         };

            var describeImagesRequest = new DescribeImagesRequest();
            // Filters.Add works on a freshly built request only because the constructor turned on
            // AWSConfigs.InitializeCollections; otherwise Filters would be null at this point.
            describeImagesRequest.Filters.Add(filter);

            //Calling DescribeImages API
            var describeImagesResponse = amazonClient.DescribeImages(describeImagesRequest);
            var imageForAMI = describeImagesResponse.Images;
            // Only the first image is returned, since a single image id matches at most one image.
            return imageForAMI.Count > 0 ? imageForAMI[0] : null;
        }

        /// <summary>
        /// Launches exactly one instance from amiID with its root volume resized to sizeInGB,
        /// placed in subnetID with security group groupID through a single network interface. It
        /// returns the launched Instance or null; the object reflects the state at launch time, so
        /// later state has to be read again with GetInstanceAttributes.
        /// </summary>
        public Instance LaunchInstance(Region selectedRegion, string amiID, string instanceType, string groupID,
                                       string subnetID, string keyPairName, int sizeInGB)
        {
            var groupIds = new List<string>()
                           {
                               groupID
                           };
            // The subnet and security group are given on the primary interface (device index 0)
            // and not on the request itself, because EC2 refuses a request that names network
            // interfaces and also sets instance-level subnet or security groups.
            var interfaceSpecification = new InstanceNetworkInterfaceSpecification()
                                         {
                                             DeviceIndex = 0,
                                             SubnetId = subnetID,
                                             Groups = groupIds
                                         };
            var interfaceSpecifications = new List<InstanceNetworkInterfaceSpecification>()
                                          {
                                              interfaceSpecification
                                          };
            // AmiInfo can return null, and an image without a root device mapping would fail
            // here.
            var currentimage = AmiInfo(selectedRegion, amiID);
            // Only the image's root device mapping is kept, so any other mappings on the image are
            // not requested.
            var currentBlcokDevice = currentimage.BlockDeviceMappings.Find(m => m.DeviceName == currentimage.RootDeviceName);
            // The image's own mapping object is edited in place and sent back, so its snapshot id,
            // volume type and delete-on-termination flag carry over and only the size changes. For
            // example, sizeInGB 50 on an image whose root snapshot is 30 GB launches with a 50 GB
            // root volume; EC2 rejects a size below the snapshot size.
            currentBlcokDevice.Ebs.VolumeSize = sizeInGB;
            var blockDeviceMappings = new List<BlockDeviceMapping>()
                                      {
                                          currentBlcokDevice
                                      };
            //Creating the RunInstancesRequest
            var runInstancesRequest = new RunInstancesRequest()
                                      {
                                          ImageId = amiID,
                                          InstanceType = InstanceType.FindValue(instanceType),
                                          BlockDeviceMappings = blockDeviceMappings,
                                          //subnet has been provided
                                          MinCount = 1,
                                          MaxCount = 1,
                                          KeyName = keyPairName,
                                          NetworkInterfaces = interfaceSpecifications
                                      };
            // InstanceType.FindValue maps the string to the SDK constant and creates a new value
            // for names it does not know, so a misspelled type reaches EC2 and fails there, not
            // during request building.
            var amazonClient = GetAmazonClient(selectedRegion.Endpoint);
            //Calling RunInstances API
            var runInstancesResponse = amazonClient.RunInstances(runInstancesRequest);
            var runningInstancesList = runInstancesResponse.Reservation.Instances;
            // MinCount and MaxCount are both 1, so a successful call holds one instance; any other
            // count is reported as null.
            return runningInstancesList.Count == 1 ? runningInstancesList[0] : null;
        }

        /// <summary>
        /// Describes one instance by id and returns it from the first reservation, or null when
        /// that reservation lists no instances. An id EC2 does not know makes DescribeInstances
        /// throw, and that exception reaches the caller.
        /// </summary>
        public Instance GetInstanceAttributes(Region selectedRegion, string instanceID)
        {
            var describeInstancesRequest = new DescribeInstancesRequest()
                                           {
                                               InstanceIds = new List<string>()
                                                             {
                                                                 instanceID
                                                             }
                                           };
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            //Calling DescribeInstances API
            var describeInstanceResponse = amazonEC2Client.DescribeInstances(describeInstancesRequest);
            // A request for a single id produces at most one reservation, so only Reservations[0]
            // is read.
            var describeInstancesList = describeInstanceResponse.Reservations[0].Instances;


            return describeInstancesList.Count > 0 ? describeInstancesList[0] : null;
        }


        /// <summary>
        /// Allocates a new Elastic IP in the region and returns only its public address. The
        /// allocation id in the response is not kept, which is why ReleaseElasticAddress has to
        /// look it up again from the address.
        /// </summary>
        public string AllocateElasticAddress(Region selectedRegion)
        {
            //Allocating Elastic address
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            var allocateAddressResponse = amazonEC2Client.AllocateAddress();
            return allocateAddressResponse.PublicIp;
        }

        /// <summary>
        /// Associates the address with the instance by public IP rather than by allocation id and
        /// returns the association id EC2 creates; exceptions from the call are not caught here.
        /// </summary>
        public string AssociateElasticAddress(Region selectedRegion, string instanceID, string elasticIP)
        {
            //Assigning address to the instance
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            var associateAddressRequest = new AssociateAddressRequest()
                                          {
                                              InstanceId = instanceID,
                                              PublicIp = elasticIP
                                          };
            var associateAddressResponse = amazonEC2Client.AssociateAddress(associateAddressRequest);
            return associateAddressResponse.AssociationId;
        }

        public bool DisassociateElasticAddress(Region selectedRegion, string elasticIP)
        {
            // True only when the call completes with HTTP 200; any exception is swallowed by the
            // empty catch and reported as false, so the caller never sees why it failed.
            var status = false;
            //Disassociate elastic address willl be done here

            try
            {
                //Issuing the disassociate address call
                var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
                var disassociateAddressRequest = new DisassociateAddressRequest()
                                                 {
                                                     PublicIp = elasticIP
                                                 };
                var disassociateAddressResponse = amazonEC2Client.DisassociateAddress(disassociateAddressRequest);
                if (disassociateAddressResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
                {
                    status = true;
                }
            }
            catch (Exception)
            {
            }

            return status;
        }

        ///Realesing the addresss
        public bool ReleaseElasticAddress(Region selectedRegion, string elasticIP)
        {
            //Releasing the address been here

            //Initially You'll get the allocationId for the ip/address
            try
            {
                // Releasing needs the allocation id, so the public IP is first matched through a
                // public-ip filter on DescribeAddresses.
                var addressIDFilter = new Filter()
                                      {
                                          Name = "public-ip",
                                          Values = new List<string>()
                                                   {
                                                       elasticIP
                                                   }
                                      };
                var listOfAddressFilter = new List<Filter>()
                                          {
                                              addressIDFilter
                                          };
                var describeAddressRequest = new DescribeAddressesRequest()
                                             {
                                                 Filters = listOfAddressFilter
                                             };
                var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
                var describeAddressResponse = amazonEC2Client.DescribeAddresses(describeAddressRequest);
                // Takes the first matching address; when nothing matches, indexing the empty list
                // throws and the catch below turns that into false.
                var newAddress = describeAddressResponse.Addresses[0];
                var addressAllocID = newAddress.AllocationId;
                //Creating the ReleaseAddressRequest
                var releaseAddressRequest = new ReleaseAddressRequest()
                                            {
                                                AllocationId = addressAllocID
                                            };
                // The release response is not inspected, so true below means only that no
                // exception was raised along the way.
                var releaseAddressResponse = amazonEC2Client.ReleaseAddress(releaseAddressRequest);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks EC2 to terminate one instance and returns true when the response lists it among the
        /// terminating instances; termination continues after the call returns, and exceptions are
        /// not caught.
        /// </summary>
        public bool TerminateInstance(Region selectedRegion, string instanceId)
        {
            var status = false;

            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var terminatingInstance = new List<string>()
                                      {
                                          instanceId
                                      };
            //Creating the TerminateInstancesRequest
            var terminateInstancesRequest = new TerminateInstancesRequest(terminatingInstance);
            //Calling TerminateInstances API
            var terminateInstancesResponse = amazonEC2Client.TerminateInstances(terminateInstancesRequest);
            if (terminateInstancesResponse.TerminatingInstances.Count > 0)
            {
                status = true;
            }
            return status;
        }

        //deleteVolume
        //DeleteVolumeRequest
        //Delete volume after detaching has been done
        public bool DeleteVolume(Region selectedRegion, string volumeId)
        {
            var status = false;
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            // EC2 deletes only volumes that are detached, so DetachVolume has to have finished
            // first. True means a 200 status, and exceptions from the call propagate to the
            // caller.
            var deleteVolumeRequest = new DeleteVolumeRequest(volumeId);
            var deleteVolumeResponse = amazonEC2Client.DeleteVolume(deleteVolumeRequest);
            if (deleteVolumeResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                status = true;
            }
            return status;
        }

        public bool DetachVolume(Region selectedRegion, string volumeId)
        {
            var status = false;

            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            // Detaching by volume id alone lets EC2 find the instance the volume is attached to.
            // The Console lines are progress output only; callers act on the returned bool.
            var detachVolumeRequest = new DetachVolumeRequest(volumeId);
            var detachResponse = amazonEC2Client.DetachVolume(detachVolumeRequest);

            if (detachResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                Console.WriteLine("Done");
                return true;
            }
            Console.WriteLine("Not Done");
            return status;
        }

        /// <summary>
        /// Starts a snapshot of the volume and returns its id, or null for a non-200 status. The
        /// snapshot is still pending at that point, so waitForSnapshotCompletion must return true
        /// before CreateVolume uses the id.
        /// </summary>
        public string TakeSnapshot(Region selectedRegion, string volumeId, string snapshotDesc)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            var createSnapshotRequest = new CreateSnapshotRequest(volumeId, snapshotDesc);
            var createSnapshotResponse = amazonEC2Client.CreateSnapshot(createSnapshotRequest);

            if (createSnapshotResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                Console.WriteLine("Snapshot taken successfully");
                return createSnapshotResponse.Snapshot.SnapshotId;
            }
            Console.WriteLine("Snapshot not successfull");
            return null;
        }

        public bool AttachVolume(Region selectedRegion, string instanceId, string rootDevice, string volumeId)
        {
            // rootDevice is the device name the volume appears under on the instance, such as the
            // image's RootDeviceName from AmiInfo. The volume must be available and in the same
            // availability zone as the instance, and true means only that EC2 accepted the attach
            // request.
            var attachVolumeRequest = new AttachVolumeRequest();
            attachVolumeRequest.InstanceId = instanceId;
            attachVolumeRequest.Device = rootDevice;
            attachVolumeRequest.VolumeId = volumeId;
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            var attachVolumeResponse = amazonEC2Client.AttachVolume(attachVolumeRequest);
            if (attachVolumeResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                Console.WriteLine("Volume attached successfully");
                return true;
            }
            Console.WriteLine("Unable to attache Volume");
            return false;
        }

        /// <summary>
        /// Blocks the calling thread and polls the snapshot state every 2 seconds, with no limit on
        /// the total wait. Completed returns true after one more 2-second pause; error, or a
        /// snapshot no longer listed, returns false; pending or any other state polls again. For
        /// example, pending, pending, completed takes three polls of about 6 s, plus the final 2 s.
        /// </summary>
        public bool waitForSnapshotCompletion(Region selectedRegion, string snapshotId)
        {
            var filter = new Filter();
            filter.Name = "snapshot-id";
            filter.Values = new List<string>()
                            {
                                snapshotId
                            };
            var describeSnapshotsRequest = new DescribeSnapshotsRequest();
            describeSnapshotsRequest.Filters.Add(filter);
            AmazonEC2Client amazonEC2Client;
            DescribeSnapshotsResponse describeSnapshotsResponse;
            while (true)
            {
                //Waiting for 2 seconds before each poll
                System.Threading.Thread.Sleep(2000);
                // Each poll builds a new client and disposes it right after the call, so no client
                // is held across the sleep.
                amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
                describeSnapshotsResponse = amazonEC2Client.DescribeSnapshots(describeSnapshotsRequest);
                amazonEC2Client.Dispose();
                /*Code runs for 20min and there is no output, that is why
      Have added print command over here*/
                Console.WriteLine("Snapshot state=" +
                                  (describeSnapshotsResponse.Snapshots.Count > 0
                                       ? (string) describeSnapshotsResponse.Snapshots[0].State
                                       : null));
                // The id filter lists at most one snapshot, so Snapshots[0] is the one being
                // waited on; an empty list means the id matched nothing and the loop gives up.
                if (describeSnapshotsResponse.Snapshots.Count > 0)
                {
                    //Wating until the snapshot is completed
                    if (!describeSnapshotsResponse.Snapshots[0].State.Equals(SnapshotState.Pending))
                    {
                        if (describeSnapshotsResponse.Snapshots[0].State.Equals(SnapshotState.Completed))
                        {
                            //Delaying for 2 seconds, to allow the snapshotID to be available
                            //otherwise creating volume, will be failing
                            System.Threading.Thread.Sleep(2000);

                            return true;
                        }
                        if (describeSnapshotsResponse.Snapshots[0].State.Equals(SnapshotState.Error))
                        {
                            break;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No snapshot count found");
                    break;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns the volume matching volumeId, or null for a non-200 status or no match. It is a
        /// single read, unlike waitForVolumeCompletion, which polls with the same filter.
        /// </summary>
        public Volume GetVolumeAttributes(Region selectedRegion, string volumeId)
        {
            var filter = new Filter();
            filter.Name = "volume-id";
            filter.Values = new List<string>()
                            {
                                volumeId
                            };
            var filters = new List<Filter>();
            filters.Add(filter);
            var describeVolumesRequest = new DescribeVolumesRequest()
                                         {
                                             Filters = filters
                                         };
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var describeVolumesResponse = amazonEC2Client.DescribeVolumes(describeVolumesRequest);
            if (describeVolumesResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                var listOfVolume = describeVolumesResponse.Volumes;
                if (listOfVolume != null)
                {
                    if (listOfVolume.Count > 0)
                    {
                        return listOfVolume[0];
                    }
                    return null;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Creates a volume from snapshotId in the given availability zone, which has to match the
        /// target instance's zone for AttachVolume to succeed. The volume is still being created
        /// when the id comes back, so waitForVolumeCompletion must report it available before it is
        /// attached.
        /// </summary>
        public String CreateVolume(Region selectedRegion, string snapshotId, string availabilityZone, int sizeInGB,
                                   string volumeType, int iop)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var createVolumeRequest = new CreateVolumeRequest();
            createVolumeRequest.AvailabilityZone = availabilityZone;
            // VolumeType.FindValue keeps unknown names as new values, so a wrong volume type
            // string is rejected by EC2 rather than here.
            createVolumeRequest.VolumeType = VolumeType.FindValue(volumeType);
            // -1 leaves Size unset, and EC2 then sizes the volume to match the snapshot. For
            // example, -1 with a 30 GB snapshot gives 30 GB, while 100 gives 100 GB; a value below
            // the snapshot size is rejected by EC2.
            if ((sizeInGB) != -1)
            {
                createVolumeRequest.Size = sizeInGB;
            }
            createVolumeRequest.SnapshotId = snapshotId;

            var createVolumeResponse = amazonEC2Client.CreateVolume(createVolumeRequest);
            if (createVolumeResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                Console.WriteLine("volume created successfully =" + createVolumeResponse.Volume.VolumeId);
                return createVolumeResponse.Volume.VolumeId;
            }
            Console.WriteLine("Unable to create volume");
            return null;
        }

        /// <summary>
        /// Deletes one snapshot; true means a 200 status, and exceptions from the call propagate.
        /// Volumes already created from the snapshot are separate resources and stay in place.
        /// </summary>
        public bool DeleteSnapshot(Region selectedRegion, string snapshotId)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            var deleteSnapshotRequest = new DeleteSnapshotRequest(snapshotId);
            var deleteSnapshotResponse = amazonEC2Client.DeleteSnapshot(deleteSnapshotRequest);
            if (deleteSnapshotResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                Console.WriteLine("Snapshot deleted successfully");
                return true;
            }
            Console.WriteLine("Unable to delete Snapshot");
            return false;
        }


        /// <summary>
        /// Polls the volume every 2 seconds. Available waits 2 seconds more and returns true, while
        /// error returns false at once without the extra pause. A poll that finds no volume simply
        /// polls again, as do creating and any other state, unlike waitForSnapshotCompletion, where
        /// an empty result ends the loop.
        /// </summary>
        public bool waitForVolumeCompletion(Region selectedRegion, string volumeId)
        {
            //Creating the filter for checking the volume state
            var filter = new Filter();
            filter.Name = "volume-id";
            filter.Values = new List<string>
                            {
                                volumeId
                            };
            var describeVolumesRequest = new DescribeVolumesRequest();
            describeVolumesRequest.Filters.Add(filter);
            AmazonEC2Client amazonEC2Client;
            DescribeVolumesResponse describeVolumesResponse;
            while (true)
            {
                //Waiting for 2 seconds before polling
                System.Threading.Thread.Sleep(2000);
                //Calling the DescribeVolumes API to get the volume state
                amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
                describeVolumesResponse = amazonEC2Client.DescribeVolumes(describeVolumesRequest);
                Console.WriteLine("volume state=" +
                                  (describeVolumesResponse.Volumes.Count > 0
                                       ? (string) describeVolumesResponse.Volumes[0].State
                                       : null));
                if (describeVolumesResponse.Volumes.Count > 0)
                {
                    //If volume is in error state, returning false
                    if (describeVolumesResponse.Volumes[0].State.Equals(VolumeState.Error))
                    {
                        return false;
                    }
                    if (describeVolumesResponse.Volumes[0].State.Equals(VolumeState.Available))
                    {
                        break;
                    }
                }
            }
            // Gives the volume the same extra pause that waitForSnapshotCompletion gives a
            // completed snapshot before its id is used by the next call.
            System.Threading.Thread.Sleep(2000);
            return true;
        }


        /// <summary>
        /// Changes the instance type using the string as given, e.g. "t3.large". EC2 accepts this
        /// only while the instance is stopped, so StopInstance must have taken effect first and
        /// StartInstance is needed afterwards.
        /// </summary>
        public bool ChangeInstanceType(Region selectedRegion, string instanceId, string instanceType)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var modifyInstanceAttributeRequest = new ModifyInstanceAttributeRequest();
            modifyInstanceAttributeRequest.InstanceId = instanceId;
            modifyInstanceAttributeRequest.InstanceType = instanceType;
            var modifyInstanceAttributeResponse = amazonEC2Client.ModifyInstanceAttribute(modifyInstanceAttributeRequest);
            if (modifyInstanceAttributeResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                Console.WriteLine("Done");
                return true;
            }

            Console.WriteLine("Not Done");
            return false;
        }

        /// <summary>
        /// Returns every security group in the region with no filter. Because collections are
        /// initialized, the list is empty rather than null when there are none.
        /// </summary>
        public List<SecurityGroup> ListSecurityGroup(Region selectedRegion)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var describeSecurityGroupsRequest = new DescribeSecurityGroupsRequest();
            //Calling DescribeSecurityGroups API
            var describeSecurityGroupsResponse = amazonEC2Client.DescribeSecurityGroups(describeSecurityGroupsRequest);
            var securityGroupsList = describeSecurityGroupsResponse.SecurityGroups;


            return securityGroupsList;
        }

        /// <summary>
        /// Unlike ListSecurityGroup, an empty subnet list comes back as null, so callers have to
        /// check for null rather than for a Count of 0.
        /// </summary>
        public List<Subnet> GetSubnets(Region selectedRegion)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);

            var describeSubnetsResponse = amazonEC2Client.DescribeSubnets();
            var subnetsList = describeSubnetsResponse.Subnets;
            return subnetsList == null ? null : (subnetsList.Count > 0 ? subnetsList : null);
        }

        /// <summary>
        /// Uses a client with no endpoint, so the regions are listed through the SDK's default
        /// region; each Region's Endpoint is the host name the other methods pass to
        /// GetAmazonClient. The catch only rethrows, so errors reach the caller unchanged.
        /// </summary>
        public List<Region> GetAmazonRegions()
        {
            var amazonEC2Client = GetAmazonClient(null);
            try
            {
                var describeRegionsRequest = new DescribeRegionsRequest();
                var describeRegionsResponse = amazonEC2Client.DescribeRegions(describeRegionsRequest);
                var regionList = describeRegionsResponse.Regions;

                return regionList;
            }
            catch
            {
                throw;
            }
        }

        ///function to start the instance
        //StartInstance function starts server, and returns boolean value depending on state
        //field, true if it goes to pending state (code 0)
        public bool StartInstance(Region selectedRegion, string instanceId)
        {
            var status = false;
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var startingInstance = new List<string>()
                                   {
                                       instanceId
                                   };
            var startInstancesRequest = new StartInstancesRequest(startingInstance);
            var startInstancesResponse = amazonEC2Client.StartInstances(startInstancesRequest);
            if (startInstancesResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                // Only the first entry is checked, since one id was sent. An instance that is
                // already running reports its current state, code 16, and so gives false.
                if (startInstancesResponse.StartingInstances[0].CurrentState.Code == 0)
                {
                    status = true;
                }
            }
            return status;
        }

        ///function to stop the instance
        //StopInstance function stops server, and returns boolean value depending on state
        //field, true if it goes to stopping state (code 64)
        public bool StopInstance(Region selectedRegion, string instanceId)
        {
            var status = false;
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var stoppingInstance = new List<string>()
                                   {
                                       instanceId
                                   };
            var stopInstancesRequest = new StopInstancesRequest(stoppingInstance);
            var stopInstancesResponse = amazonEC2Client.StopInstances(stopInstancesRequest);
            if (stopInstancesResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                // An instance that is already stopped reports code 80, so stopping it again
                // returns false.
                if (stopInstancesResponse.StoppingInstances[0].CurrentState.Code == 64)
                {
                    status = true;
                }
            }
            return status;
        }

        ///function to reboot the instance
        public bool RebootInstance(Region selectedRegion, string instanceId)
        {
            var status = false;
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var instanceToReboot = new List<string>()
                                   {
                                       instanceId
                                   };
            var rebootInstanceRequest = new RebootInstancesRequest(instanceToReboot);
            var rebootInstanceResponse = amazonEC2Client.RebootInstances(rebootInstanceRequest);
            // The reboot response carries no instance state, so true means only that EC2 accepted
            // the request with a 200 status.
            if (rebootInstanceResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Fetches the encrypted administrator password of an instance and decrypts it with
        /// privateKey, the PEM text of the key pair the instance was launched with. Null means
        /// either a non-200 status or no password data in the response.
        /// </summary>
        public string getAdministratorPassword(Region selectedRegion, string instanceId, string privateKey)
        {
            var amazonEC2Client = GetAmazonClient(selectedRegion.Endpoint);
            var getPasswordDataRequest = new GetPasswordDataRequest(instanceId);
            var getPasswordDataResponse = amazonEC2Client.GetPasswordData(getPasswordDataRequest);
            if (getPasswordDataResponse.HttpStatusCode.Equals(HttpStatusCode.OK))
            {
                if (getPasswordDataResponse.PasswordData == null)
                {
                    return null;
                }
                // GetDecryptedPassword decodes the base64 password data and decrypts it with RSA
                // using the supplied private key.
                return getPasswordDataResponse.GetDecryptedPassword(privateKey);
            }
            return null;
        }

        /// <summary>
        /// Converts each HcTag into an SDK Tag and applies all of them to the one resource in a
        /// single CreateTags call; a tag whose name already exists on the resource is overwritten.
        /// A tag named TagConst.MachineName ("Name") sets the label the EC2 console shows.
        /// </summary>
        public bool AssignTag(Region selectedRegion, string resourceId, List<HcTag> tags)
        {
            var amazonClient = GetAmazonClient(selectedRegion.Endpoint);
            var reourceIds = new List<string>()
                             {
                                 resourceId
                             };
            var tagList = tags.Select(hcTag => new Tag(hcTag.TagName, hcTag.TagValue)).ToList();
            var createTagsRequest = new CreateTagsRequest(reourceIds, tagList);
            var createTagsResponse = amazonClient.CreateTags(createTagsRequest);
            return createTagsResponse.HttpStatusCode.Equals(HttpStatusCode.OK);
        }

        #endregion
    }
}
