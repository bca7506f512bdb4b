/*
 * Exposes EC2 and S3 operations behind the IVirtualization interface, taking JSON in and returning
 * JSON out. Each VM, image, key-pair or snapshot operation parses a key/value configuration
 * (credentials, an "endpoint/name" region, security group, subnet) with GetConfigurationData,
 * builds a fresh HcAwsEC2 client and Region, reads its target from a second JSON object, and
 * reports IsSuccess, ErrorCode and ExceptionMessage plus any result fields.
 * GetConfigurationMetaData builds the staged settings form whose control names are the keys that
 * configuration later carries. AddVirtualMachine calls DeleteVirtualMachine to roll back a
 * half-built instance. No state is kept between calls beyond the key-name constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Autofac;
using HC.Common.Hooks.Interfaces;
using Newtonsoft.Json;
using HookVirtualizationAmazon.Objects;
using Amazon.EC2;
using Amazon.EC2.Model;
using System.Net;

namespace HookVirtualizationAmazon.Amazon
{
    /// <summary>
    /// Has no mutable fields. Every public operation builds its own HcAwsEC2 or HcAwsS3 client from
    /// the credentials in its input, so nothing from one call is seen by the next.
    /// </summary>
    public class Amazon : IVirtualization
    {
        /// <summary>
        /// These key names link the form and the saved configuration. GetConfigurationMetaData uses
        /// them as control SystemNames, and GetDataValue and GetConfigurationData read values back
        /// by the same strings. Renaming one breaks the round trip for that field. They must stay
        /// const because GetConfigurationData uses them as switch case labels.
        /// </summary>
        private const string _amazonAccessKeyIdFieldName = "accesskeyid";
        private const string _amazonSecretAccessKeyFieldName = "secretaccesskey";
        private const string _amazonRegionFieldName = "region";
        private const string _amazonSecurityGroupFieldName = "securitygroup";
        private const string _amazonSubnetFieldName = "subnet";

        #region Virtualization

        /// <summary>
        /// This method provide the MetaData
        /// </summary>
        public string GetConfigurationMetaData(string jsonInput, out string errorCode)
        {
            // Every value starts empty, so the switch and the control Defaults below still work
            // when the input is empty, cannot be deserialized to an object, or lacks some keys.
            var secretAccessKey = "";
            var accessKeyId = "";
            var amazonRegion = "";
            var securityGroup = "";
            var subnets = "";
            var stepName = "";
            List<IaasKeyValuePair> data = null;
            // The starting code is the same one ValidateCred sets on success. An empty input
            // replaces it with 91000010. Any branch that calls ValidateCred overwrites it through
            // the out parameter.
            errorCode = "91000171";
            if (!String.IsNullOrEmpty(jsonInput))
            {
                // There is no try/catch in this method, so malformed JSON throws out to the
                // caller. A literal "null" input deserializes to null and is handled by the next
                // check.
                var obect = JsonConvert.DeserializeObject<IaasConfigs>(jsonInput);
                if (obect != null)
                {
                    // A missing StepName is mapped to "", so it selects the first-load case rather
                    // than falling through the switch with no controls.
                    stepName = obect.StepName ?? "";
                    data = obect.Data;
                    // These values become the Default of each control, so a form reopened on a
                    // saved configuration shows the earlier entries.
                    secretAccessKey = GetDataValue(data, _amazonSecretAccessKeyFieldName);
                    accessKeyId = GetDataValue(data, _amazonAccessKeyIdFieldName);
                    amazonRegion = GetDataValue(data, _amazonRegionFieldName);
                    securityGroup = GetDataValue(data, _amazonSecurityGroupFieldName);
                    subnets = GetDataValue(data, _amazonSubnetFieldName);
                }
            }
            else
            {
                errorCode = "91000010";
            }
            // IsLast stays false only for a first load without stored credentials. ValidateCred
            // and the LoadRegionsDetail case both set it to true.
            var config = new IaasConfigMetaData()
            {
                IsLast = false
            };
            // An empty input still reaches the switch with an empty step name.
            // The step name drives a three-stage form. An empty step means the first load.
            // "ValidateCredentials" comes from the button's onclick, and "LoadRegionsDetail" comes
            // from the region list's onchange. Any other step name returns the config with no
            // controls.
            switch (stepName)
            {
                case "":
                    // The button's action posts back three fields, including region. On a first
                    // load no region control exists yet, so GetDataValue yields "" for it on the
                    // next call, and ValidateCred then falls back to the first region in the list.
                    config.Controls.AddRange(new List<DynamicCtrlMeta>()
                    {
                        new DynamicCtrlMeta()
                                          {
                                              // Value is left empty and the stored credential goes
                                              // in Default, so the password box is pre-filled only
                                              // when a value was passed in.
                                              DisplayName = "User Access Key Id",
                                              SystemName = _amazonAccessKeyIdFieldName,
                                              Type = "password",
                                              Value = "",
                                              Default = accessKeyId
                                          },
                                new DynamicCtrlMeta()
                                          {
                                              DisplayName = "User Secret Access Key",
                                              SystemName = _amazonSecretAccessKeyFieldName,
                                              Type = "password",
                                              Value = "",
                                              Default = secretAccessKey
                                          },
                                new DynamicCtrlMeta()
                                    {
                                        DisplayName = "Validate Credentials",
                                        SystemName  = "btnvalidate",
                                        Type = "button",
                                        StepName = new ActionMetaData()
                                                   {
                                                       StepName = "ValidateCredentials",
                                                       Event = "onclick",
                                                       Fields = new List<string>()
                                                                {
                                                                    _amazonAccessKeyIdFieldName,
                                                                    _amazonSecretAccessKeyFieldName,
                                                                    _amazonRegionFieldName
                                                                }

                                                   }
                                   }
                    });
                    // When both credentials are already present, for example when a saved
                    // configuration is reopened, validation runs at once. The region,
                    // security-group and subnet controls are appended to the same config, so the
                    // whole form comes back in one response.
                    if (string.IsNullOrEmpty(secretAccessKey) || string.IsNullOrEmpty(accessKeyId)) break;
                    // ValidateCred appends to the same config instance and replaces errorCode, so
                    // a lookup failure there reports 91000150 instead of the starting code.
                    ValidateCred(ref config, secretAccessKey, accessKeyId, amazonRegion, securityGroup, subnets,
                        out errorCode);
                    break;
                // Runs when the button is pressed. The region value usually arrives empty at this
                // stage, so ValidateCred lists groups and subnets for the first region it
                // receives.
                case "ValidateCredentials":
                    ValidateCred(ref config, secretAccessKey, accessKeyId, amazonRegion, securityGroup, subnets,
                        out errorCode);
                    break;

                // Runs when the region select changes. Only the security-group and subnet controls
                // are returned, and they carry no Default, so earlier choices are not preselected.
                case "LoadRegionsDetail":
                    config.IsLast = true;
                    // These lookups read the same data list as the reads above, so they produce
                    // the same values. The region is split from the posted value below.
                    secretAccessKey = GetDataValue(data, _amazonSecretAccessKeyFieldName);
                    accessKeyId = GetDataValue(data, _amazonAccessKeyIdFieldName);
                    // Argument order is secret key first, then key id. Every HcAwsEC2 construction
                    // in this class follows this order.
                    var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                    amazonRegion = GetDataValue(data, _amazonRegionFieldName);
                    var region = new Region();
                    // The region value has the form "endpoint/name" built in ValidateCred. For
                    // example, "epA/regA" gives Endpoint "epA" and RegionName "regA". A value with
                    // no '/' makes regionname[1] throw, and nothing here catches it.
                    if (amazonRegion != "")
                    {
                        string[] regionname = amazonRegion.Split('/');
                        region.RegionName = regionname[1];
                        region.Endpoint = regionname[0];
                    }
                    else
                    {
                        // The code is set, but execution continues, and the lookups below run with
                        // a Region whose name and endpoint are unset.
                        errorCode = "91000010";
                    }
                    // Any exception from this call or from GetSubnets propagates out of
                    // GetConfigurationMetaData, because this case has no try/catch.
                    List<SecurityGroup> securitygrouplist = objHcAwsEC2.ListSecurityGroup(region);
                    string securityGroupListValue = "";
                    foreach (SecurityGroup securitygroup in securitygrouplist)
                    {
                        // Each option is written as "id|name,". For example, groups (g1, web) and
                        // (g2, db) give "g1|web,g2|db," before trimming.
                        securityGroupListValue = securityGroupListValue + securitygroup.GroupId + "|" + securitygroup.GroupName + ",";
                    }
                    // Removes only the trailing separator. An empty group list leaves "", which
                    // gives a select with no options.
                    securityGroupListValue = securityGroupListValue.TrimEnd(new char[] { ',' });
                    config.Controls.Add(new DynamicCtrlMeta()
                    {
                        DisplayName = "Security Group",
                        SystemName = _amazonSecurityGroupFieldName,
                        Type = "select",
                        Value = securityGroupListValue,
                    });

                    List<Subnet> subnetList = objHcAwsEC2.GetSubnets(region);

                    string subnetListValue = "";
                    foreach (Subnet subnet in subnetList)
                    {
                        subnetListValue = subnetListValue + subnet.SubnetId + "|" + subnet.SubnetId + "(" + subnet.CidrBlock + ")" + ",";
                    }
                    subnetListValue = subnetListValue.TrimEnd(new char[] { ',' });
                    config.Controls.Add(new DynamicCtrlMeta()
                    {
                        DisplayName = "Subnets",
                        SystemName = _amazonSubnetFieldName,
                        Type = "select",
                        Value = subnetListValue,
                    });
                    break;
            }
            // The config is serialized on every path that gets this far, whatever errorCode holds.
            // Callers must check errorCode separately to tell a failed lookup from a good one.
            return JsonConvert.SerializeObject(config);
        }

        /// <summary>
        /// Second form stage. Lists regions with the given credentials, picks a region, then lists
        /// that region's security groups and subnets, adding one select control for each. Any
        /// exception from these calls is caught and reported as 91000150. Controls added before the
        /// failure stay in config.
        /// </summary>
        private void ValidateCred(ref IaasConfigMetaData config, string secretAccessKey, string accessKeyId, string amazonRegion,
            string securityGroup, string subnets, out string errorCode)
        {
            // Set before the try, so the form is marked final even when a lookup fails.
            config.IsLast = true;
            errorCode = "91000171";
            // This flag records that the catch ran, so the success code below is not reapplied
            // over 91000150.
            var ifLocalException = false;

            try
            {
                var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                // This is the first remote call made with the supplied credentials, so a failure
                // here leaves config with no region control.
                var regionslist = objHcAwsEC2.GetAmazonRegions();
                var regionListValue = "";
                foreach (var rg in regionslist)
                {
                    // Each option's value is "endpoint/name", which is the form the region parsing
                    // in this class splits on '/'. For example, endpoint epA and name regA give
                    // "epA/regA|regA".
                    regionListValue = regionListValue + rg.Endpoint + "/" + rg.RegionName + "|" + rg.RegionName + ",";
                }
                regionListValue = regionListValue.TrimEnd(new char[] { ',' });
                // The select posts back to the LoadRegionsDetail step when it changes. Its Default
                // is the stored region, so a saved choice is preselected on reload.
                config.Controls.Add(new DynamicCtrlMeta()
                {
                    DisplayName = "Select Region",
                    SystemName = _amazonRegionFieldName,
                    Type = "select",
                    Value = regionListValue,
                    Default = amazonRegion,
                    StepName = new ActionMetaData()
                    {
                        StepName = "LoadRegionsDetail",
                        Event = "onchange",
                        Fields = new List<string>()
                                {
                                    _amazonRegionFieldName,
                                    _amazonSecretAccessKeyFieldName,
                                    _amazonAccessKeyIdFieldName
                                }
                    }
                });


                // Picks the region whose groups and subnets are listed: the stored one if given,
                // otherwise the first region returned above.
                var region = new Region();
                if (!string.IsNullOrEmpty(amazonRegion))
                {
                    string[] regionname = amazonRegion.Split('/');
                    region.RegionName = regionname[1];
                    region.Endpoint = regionname[0];
                }
                else
                {
                    // With no stored region, the first listed region is used. An empty region list
                    // makes regionslist[0] throw, which the catch reports as 91000150.
                    region = new Region()
                    {
                        RegionName = regionslist[0].RegionName,
                        Endpoint = regionslist[0].Endpoint
                    };
                }

                var securitygrouplist = objHcAwsEC2.ListSecurityGroup(region);
                var securityGroupListValue = "";
                foreach (var securitygroup in securitygrouplist)
                {
                    securityGroupListValue = securityGroupListValue + securitygroup.GroupId + "|" +
                                             securitygroup.GroupName + ",";
                }
                securityGroupListValue = securityGroupListValue.TrimEnd(new char[] { ',' });
                // Unlike the LoadRegionsDetail case, this control keeps the stored security group
                // as its Default.
                config.Controls.Add(new DynamicCtrlMeta()
                {
                    DisplayName = "Security Group",
                    SystemName = _amazonSecurityGroupFieldName,
                    Type = "select",
                    Value = securityGroupListValue,
                    Default = securityGroup
                });

                var subnetList = objHcAwsEC2.GetSubnets(region);

                var subnetListValue = "";
                foreach (var subnet in subnetList)
                {
                    subnetListValue = subnetListValue + subnet.SubnetId + "|" + subnet.SubnetId + "(" + subnet.CidrBlock +
                                      ")" + ",";
                }
                subnetListValue = subnetListValue.TrimEnd(new char[] { ',' });
                config.Controls.Add(new DynamicCtrlMeta()
                {
                    DisplayName = "Subnets",
                    SystemName = _amazonSubnetFieldName,
                    Type = "select",
                    Value = subnetListValue,
                    Default = subnets
                });
            }
            catch (Exception)
            {
                // Any failure in listing regions, groups or subnets, or in parsing the region,
                // ends up here.
                errorCode = "91000150";
                ifLocalException = true;
            }
            // On failure, return keeps 91000150. On success, the method ends with the same code it
            // assigned at entry.
            if (ifLocalException) return;
            errorCode = "91000171";

        }

        /// <summary>
        /// Returns the Value of the first pair whose SystemName matches exactly (case-sensitive). A
        /// null list or a missing key gives "". With duplicate keys, the first one wins, unlike
        /// GetConfigurationData, where the last one wins.
        /// </summary>
        private string GetDataValue(IEnumerable<IaasKeyValuePair> actionParams, string keyName)
        {
            if (actionParams == null) return "";
            var data = actionParams.FirstOrDefault(i => i.SystemName == keyName);
            return data != null ? data.Value : "";
        }

        /// <summary>
        /// Turns the saved key/value configuration into separate strings. It returns false for
        /// empty input, input that deserializes to null, or any exception, such as malformed JSON
        /// or a null Data list. It returns true even when keys are missing, and those outputs are
        /// left as "".
        /// </summary>
        private bool GetConfigurationData(string jsonInput, out string securityGroupId, out string accessKeyId,
            out string secretAccessKey, out string regionName, out string regionEndpoint, out string subnetId)
        {
            var retValue = false;
            // All outputs are set before anything can fail, so callers always get
            // non-null-initialized strings, even on an early return.
            securityGroupId = accessKeyId = secretAccessKey = regionName = regionEndpoint = subnetId = "";
            try
            {
                if (string.IsNullOrEmpty(jsonInput)) return retValue;
                var obj = JsonConvert.DeserializeObject<IaasConfigs>(jsonInput);
                if (obj == null) return retValue;
                // Keys not listed below are ignored. When a key repeats, each later occurrence
                // overwrites the earlier one.
                foreach (var data in obj.Data)
                {
                    switch (data.SystemName)
                    {
                        case _amazonSecurityGroupFieldName:
                            securityGroupId = data.Value;
                            break;
                        case _amazonAccessKeyIdFieldName:
                            accessKeyId = data.Value;
                            break;
                        case _amazonSecretAccessKeyFieldName:
                            secretAccessKey = data.Value;
                            break;
                        case _amazonRegionFieldName:
                            // Splits "endpoint/name". For example, "epA/regA" sets regionEndpoint
                            // "epA" and regionName "regA". A value with fewer than two parts
                            // leaves both empty. Parts after the second are ignored.
                            var region = data.Value.Split('/');
                            if (region.Length < 2) break;
                            regionEndpoint = region[0];
                            regionName = region[1];
                            break;
                        case _amazonSubnetFieldName:
                            subnetId = data.Value;
                            break;
                    }
                }
                // Reaching this line only means parsing succeeded. It says nothing about whether
                // the credentials or region work.
                retValue = true;
            }
            catch (Exception)
            {
                retValue = false;
            }
            return retValue;
        }

        /// <summary>
        /// Tears down an instance in this order: read its volume and public address, disassociate
        /// and release that address, terminate, wait for the Terminated state, then delete the root
        /// volume if termination would not remove it. IsSuccess stays true from configuration
        /// parsing unless an exception occurs. AddVirtualMachine also calls this for rollback.
        /// </summary>
        public string DeleteVirtualMachine(string jsonInput, string vmDeleteObject)
        {
            // ErrorCode stays empty on success. Exceptions leave it empty too and report only
            // ExceptionMessage.
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                // The configuration input itself is not checked here. An empty jsonInput makes
                // GetConfigurationData return false, which gives 91000000 below.
                if (!String.IsNullOrEmpty(vmDeleteObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    // True means the configuration parsed, and that value is returned as IsSuccess.
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);

                    if (isSuccess)
                    {
                        //translating provided vmDeleteObject string to object
                        dynamic vmDeleteObj = Newtonsoft.Json.Linq.JObject.Parse(vmDeleteObject);
                        // The delete object needs an InstanceId property. AddVirtualMachine builds
                        // exactly that shape for its rollback calls.
                        string vmiaasinstanceRefid = Convert.ToString(vmDeleteObj.InstanceId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //retrieving the instance attributes
                        var instanceAttributes = objHcAwsEC2.GetInstanceAttributes(region, vmiaasinstanceRefid);
                        //retrieving the ebs volume id
                        var ebsVolumeId = instanceAttributes.BlockDeviceMappings[0].Ebs.VolumeId;
                        //retrieving the delete on termination flag
                        var deleteOnTermination = instanceAttributes.BlockDeviceMappings[0].Ebs.DeleteOnTermination;
                        //getting the ipaddress
                        var ipAddress = instanceAttributes.NetworkInterfaces[0].Association.PublicIp;

                        //removing the elasctic address association , free the elastic and finally terminate the instance
                        objHcAwsEC2.DisassociateElasticAddress(region, ipAddress);
                        // Release follows disassociation, and both come before termination. The
                        // address is the public IP on the first network interface, so an instance
                        // with no association there throws while reading attributes above, and
                        // nothing is terminated.
                        objHcAwsEC2.ReleaseElasticAddress(region, ipAddress);
                        // Termination is requested here. The loop below waits for it to complete.
                        objHcAwsEC2.TerminateInstance(region, vmiaasinstanceRefid);
                        Instance iaasInstance;
                        // Polls every 2 seconds until the state is Terminated. There is no upper
                        // bound, so the call blocks for as long as the instance has not reached
                        // that state.
                        do
                        {
                            System.Threading.Thread.Sleep(2000);
                            iaasInstance = objHcAwsEC2.GetInstanceAttributes(region, vmiaasinstanceRefid);
                        } while (!iaasInstance.State.Name.Equals(InstanceStateName.Terminated));
                        // An extra 3-second pause after termination, before the volume is touched.
                        System.Threading.Thread.Sleep(3000);
                        // A volume flagged DeleteOnTermination is removed by EC2 along with the
                        // instance. Only when the flag is false or missing is the volume deleted
                        // explicitly.
                        if (!(deleteOnTermination ?? false))
                        {
                            objHcAwsEC2.DeleteVolume(region, ebsVolumeId);
                        }
                    }
                    else
                    {
                        // Configuration could not be parsed, so no EC2 call is made.
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                // An exception at any step, including halfway through the teardown, reports
                // failure with the message. Steps already done are not undone.
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            // Every delete-style response has this shape. NullValueHandling.Ignore drops any
            // member that is null at serialization time.
            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Builds a VM in this order: validate the AMI and disk size, launch, wait until it leaves
        /// Pending, allocate and associate an elastic address, then tag the instance and its root
        /// volume. Each step's failure has its own code: 91000090 (no AMI), 91000110 (disk too
        /// small), 91000120 (launch returned null), 91000130 (no address), 91000140 (association
        /// failed).
        /// </summary>
        public string AddVirtualMachine(string jsonInput, string jsonVirtualMachine)
        {

            // ErrorCode stays empty on success.
            string errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            // These two values are returned even on failure. After a rollback, aws_server_id still
            // names the instance that was torn down.
            var allocatedIpaddress = "";
            var iaasServerReferenceId = "";

            try
            {

                if (!string.IsNullOrEmpty(jsonVirtualMachine))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    // The security group and subnet from the configuration are used only here, for
                    // the launch.
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {
                        // The Region is built straight from the parsed strings. If the region key
                        // was missing or lacked a '/', both values are empty.
                        var region = new Region { RegionName = regionName, Endpoint = regionEndpoint };

                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);

                        //translating jsonVirtualMachine AddVirtualMachineHookDto object
                        var hmachine = JsonConvert.DeserializeObject<AddVirtualMachineHookDto>(jsonVirtualMachine);
                        //retrieving the ami information
                        var amiInformation = objHcAwsEC2.AmiInfo(region, hmachine.VmIaasReferenceId);
                        //AMI not found
                        if (amiInformation == null)
                        {
                            // Each check clears isSuccess. The matching else at the same nesting
                            // depth, further down, sets the error code, so every later step is
                            // skipped.
                            isSuccess = false;
                        }
                        if (isSuccess)
                        {
                            //hard disk volume size should be greater than the amiinformation of block device mapping volume size
                            if (amiInformation.BlockDeviceMappings.Find(m => m.DeviceName == amiInformation.RootDeviceName).Ebs.VolumeSize > hmachine.HardDiskSize)
                            {
                                // The requested disk size must be at least the AMI's root-device
                                // volume size. For example, root 30 and HardDiskSize 20 fail with
                                // 91000110, while 30 and 30 pass. If no mapping matches
                                // RootDeviceName, Find returns null, and the outer catch reports
                                // the exception with an empty ErrorCode.
                                isSuccess = false;
                            }
                            if (isSuccess)
                            {
                                //laucnch the instance
                                var iaasserver = objHcAwsEC2.LaunchInstance(region, hmachine.VmIaasReferenceId, hmachine.VmIaasInstanceTypeRefId, securityGroupId, subnetId, hmachine.KeyPairName,
                                    hmachine.HardDiskSize);
                                //instace not laucnhed
                                if (iaasserver == null)
                                {
                                    // A null launch result means no instance id exists, so there
                                    // is nothing to roll back.
                                    isSuccess = false;
                                }
                                if (isSuccess)
                                {
                                    // The id is stored as soon as it exists, so later failures and
                                    // exceptions still report it.
                                    iaasServerReferenceId = iaasserver.InstanceId;
                                    // This polls every 3 seconds while the instance is Pending,
                                    // with no timeout. An address can only be associated with a
                                    // running instance, so one that stopped or terminated instead
                                    // gets none and is torn down below.
                                    Instance iaasInstance;
                                    //wait until the instance is launched
                                    do
                                    {
                                        System.Threading.Thread.Sleep(3000);
                                        iaasInstance = objHcAwsEC2.GetInstanceAttributes(region, iaasServerReferenceId);
                                    } while (iaasInstance.State.Name.Equals(InstanceStateName.Pending));
                                    System.Threading.Thread.Sleep(3000);
                                    // An address is allocated only for a Running instance. Any
                                    // other state leaves allocatedIpaddress empty, which leads to
                                    // the rollback branch with 91000130.
                                    if (iaasInstance.State.Name.Equals(InstanceStateName.Running))
                                    {
                                        // An empty result from the allocation also counts as
                                        // failure in the check below.
                                        allocatedIpaddress = objHcAwsEC2.AllocateElasticAddress(region);
                                    }
                                    //Check for the allocatedIpaddress
                                    if (string.IsNullOrEmpty(allocatedIpaddress))
                                    {
                                        isSuccess = false;
                                    }
                                    if (isSuccess)
                                    {
                                        var associateId = "";
                                        //associate the ip address with the instance
                                        // A refused association throws; it takes the failure path below so that
                                        // the address is released and the instance torn down.
                                        try
                                        {
                                            // A successful association must return a non-empty id.
                                            // That id is the only success signal checked below.
                                            associateId = objHcAwsEC2.AssociateElasticAddress(region, iaasServerReferenceId, allocatedIpaddress);
                                        }
                                        catch (Exception e)
                                        {
                                            // The message is kept for the response. associateId
                                            // stays "", so the rollback below runs.
                                            ifLocalExceptionMessage = e.Message;
                                        }
                                        //elastic failed then destroy instance by calling the destroy action
                                        if (string.IsNullOrEmpty(associateId))
                                        {
                                            // The reported failure is 91000140. Cleanup results do
                                            // not change it.
                                            isSuccess = false;
                                            errorCode = "91000140";
                                            // Builds {"InstanceId": ...}, the only property
                                            // DeleteVirtualMachine reads from its object argument.
                                            var subVm = new { InstanceId = iaasServerReferenceId };
                                            var descrobj = Newtonsoft.Json.JsonConvert.SerializeObject(subVm, Newtonsoft.Json.Formatting.None,
                                                                  new Newtonsoft.Json.JsonSerializerSettings
                                                                  {
                                                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                                                  });
                                            // The nested call's JSON result is discarded. Cleanup
                                            // success is not reflected in this method's return
                                            // value. The elastic address is not the instance's,
                                            // so it is released here.
                                            objHcAwsEC2.ReleaseElasticAddress(region, allocatedIpaddress);
                                            // Uses the same jsonInput, so the same credentials and
                                            // region apply. The call blocks until the instance is
                                            // terminated.
                                            DeleteVirtualMachine(jsonInput, descrobj);
                                        }
                                        else
                                        {
                                            //assign the tag to instance and volume
                                            var assignTags = new List<HcTag>
                                            {
                                                new HcTag(TagConst.MachineName, hmachine.MachineName),
                                                new HcTag(TagConst.MachineOwner, hmachine.OwnerName)
                                            };
                                            // Attributes are read again after launch to find the
                                            // root volume id. The instance and its first
                                            // block-device volume get the same two tags.
                                            objHcAwsEC2.AssignTag(region, iaasServerReferenceId, assignTags);
                                            var iaasInstance2 = objHcAwsEC2.GetInstanceAttributes(region, iaasserver.InstanceId);
                                            var hardDiskRootVmRootId = iaasInstance2.BlockDeviceMappings[0].Ebs.VolumeId;
                                            objHcAwsEC2.AssignTag(region, hardDiskRootVmRootId, assignTags);
                                        }
                                    }
                                    else
                                    {
                                        // No address was allocated, so only the instance is torn
                                        // down. DeleteVirtualMachine catches its own exceptions,
                                        // so the code below is still set.
                                        var subVm = new { InstanceId = iaasServerReferenceId };
                                        var descrobj = Newtonsoft.Json.JsonConvert.SerializeObject(subVm, Newtonsoft.Json.Formatting.None,
                                                                  new Newtonsoft.Json.JsonSerializerSettings
                                                                  {
                                                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                                                  });
                                        DeleteVirtualMachine(jsonInput, descrobj);
                                        errorCode = "91000130";
                                    }
                                }
                                else
                                {
                                    // LaunchInstance returned null.
                                    errorCode = "91000120";
                                }
                            }
                            else
                            {
                                // The AMI's root volume is larger than the requested disk.
                                errorCode = "91000110";
                            }
                        }
                        else
                        {
                            // AmiInfo found no image for VmIaasReferenceId.
                            errorCode = "91000090";
                        }
                    }
                    else
                    {
                        // Configuration could not be parsed.
                        errorCode = "91000000";
                    }
                }
                else
                {
                    // The virtual-machine object was empty, so nothing was parsed or called.
                    errorCode = "91000010";
                }


            }
            catch (Exception e)
            {
                // ErrorCode keeps whatever it held when the exception hit. aws_server_id may name
                // an instance that was launched but not rolled back.
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            // Besides the common fields, this response carries the instance id and elastic address
            // under snake_case names.
            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage,
                aws_server_id = iaasServerReferenceId,
                ip_address = allocatedIpaddress,
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Changes an instance's type. The outcome is the boolean from ChangeInstanceType, so a
        /// false result gives IsSuccess false with an empty ErrorCode.
        /// </summary>
        public string EditVirtualMachine(string jsonInput, string vmEditObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(vmEditObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {
                        //translating provided vmEditObject string to object
                        dynamic vmEditObj = Newtonsoft.Json.Linq.JObject.Parse(vmEditObject);
                        string vmiaasinstanceRefid = Convert.ToString(vmEditObj.InstanceId);
                        // InstanceType is passed through as a string. It is not checked here.
                        string instanceType = Convert.ToString(vmEditObj.InstanceType);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //change the instance type
                        isSuccess = objHcAwsEC2.ChangeInstanceType(region, vmiaasinstanceRefid, instanceType);
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                // Any exception, including from parsing vmEditObject, ends here with the message
                // and an empty ErrorCode.
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Grows the root disk by swapping volumes: detach the root volume, snapshot it, create a
        /// larger volume from the snapshot in the same zone, attach it at the same device name,
        /// then delete the old volume and the snapshot and tag the new volume. Each failure after
        /// the detach reattaches the original volume. Codes run from 91000020 to 91000060 by step.
        /// </summary>
        public string ExpandHardDisk(string jsonInput, string vmExpandObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(vmExpandObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {
                        //translating provided vmExpandObject string to object
                        dynamic vmExpandObj = Newtonsoft.Json.Linq.JObject.Parse(vmExpandObject);
                        var vmiaasinstanceRefid = Convert.ToString(vmExpandObj.InstanceId);
                        // The new size from the expand object goes straight to CreateVolume. It is
                        // not compared with the current size here.
                        var newVolumeSize = Convert.ToInt32(vmExpandObj.HardDriveSize);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //retrievies the instance attributes
                        var instanceAttrbs = objHcAwsEC2.GetInstanceAttributes(region, vmiaasinstanceRefid);
                        //retrieving the volumeid
                        var rootVolId = instanceAttrbs.BlockDeviceMappings[0].Ebs.VolumeId;
                        //get the root device name needed in order to create a volume
                        var rootDeviceName = instanceAttrbs.RootDeviceName;
                        // The new volume is created in the instance's availability zone, because
                        // an EBS volume can only attach to an instance in the same zone.
                        var availabilityZone = instanceAttrbs.Placement.AvailabilityZone;
                        //detached the volume
                        isSuccess = objHcAwsEC2.DetachVolume(region, rootVolId);
                        // A failed detach leaves the instance as it was, and the method reports
                        // 91000020.
                        if (isSuccess)
                        {
                            //create the snapshot
                            var snapshot = objHcAwsEC2.TakeSnapshot(region, rootVolId, "snapshot to expand root device");
                            //Snapshot cannot be created
                            if (snapshot == null)
                            {
                                // Puts the original volume back at its device name before
                                // reporting 91000030.
                                objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefid, rootDeviceName, rootVolId);
                                isSuccess = false;
                            }
                            if (isSuccess)
                            {
                                // Blocks until the snapshot completes, because the new volume is
                                // created from it.
                                objHcAwsEC2.waitForSnapshotCompletion(region, snapshot);
                                // The old volume's attributes supply the volume type and IOPS for
                                // the replacement. A null Iops becomes 0.
                                var ebsVolumeInst = objHcAwsEC2.GetVolumeAttributes(region, rootVolId);
                                if (ebsVolumeInst == null)
                                {
                                    // Undoes the steps so far in reverse order: remove the
                                    // snapshot, then reattach the original.
                                    objHcAwsEC2.DeleteSnapshot(region, snapshot);
                                    objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefid, rootDeviceName, rootVolId);
                                    isSuccess = false;
                                }
                                if (isSuccess)
                                {
                                    //create the volume with the snapshot id
                                    var newVolId = objHcAwsEC2.CreateVolume(region, snapshot, availabilityZone,
                                        newVolumeSize,
                                        ebsVolumeInst.VolumeType.Value, ebsVolumeInst.Iops ?? 0);
                                    //Volume cannot be created
                                    if (newVolId == null)
                                    {
                                        // Volume creation returned null, so the snapshot is
                                        // removed and the original reattached before reporting
                                        // 91000050.
                                        objHcAwsEC2.DeleteSnapshot(region, snapshot);
                                        objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefid, rootDeviceName, rootVolId);
                                        isSuccess = false;
                                    }
                                    if (isSuccess)
                                    {
                                        // Waits for the new volume to become usable before
                                        // attaching it.
                                        objHcAwsEC2.waitForVolumeCompletion(region, newVolId);
                                        //attached the new exp volume to the instance
                                        if (!objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefid, rootDeviceName, newVolId))
                                        {
                                            //volume cannot be attached destroy the new volume and the snapshot
                                            objHcAwsEC2.DeleteVolume(region, newVolId);
                                            // After a failed attach, the new volume and the
                                            // snapshot are both removed, then the original goes
                                            // back.
                                            objHcAwsEC2.DeleteSnapshot(region, snapshot);
                                            //attached the root volume
                                            objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefid, rootDeviceName, rootVolId);
                                            isSuccess = false;
                                        }
                                        if (isSuccess)
                                        {
                                            //delete the old volume and the snapshot
                                            objHcAwsEC2.DeleteVolume(region, rootVolId);
                                            // The old volume is deleted only after the new one is
                                            // attached. The snapshot is removed on success too, so
                                            // nothing extra is left behind.
                                            objHcAwsEC2.DeleteSnapshot(region, snapshot);
                                            // Only the new volume is tagged. The instance's tags
                                            // are not changed here.
                                            var assignTags = new List<HcTag>();
                                            //get the machine name taken from the expand object
                                            assignTags.Add(new HcTag(TagConst.MachineName, vmExpandObj.MachineName.ToString()));
                                            //get the machine owner taken from the expand object
                                            assignTags.Add(new HcTag(TagConst.MachineOwner, vmExpandObj.OwnerName.ToString()));
                                            objHcAwsEC2.AssignTag(region, newVolId, assignTags);
                                        }
                                        else
                                        {
                                            // Attaching the new volume failed.
                                            errorCode = "91000060";
                                        }
                                    }
                                    else
                                    {
                                        // CreateVolume returned null.
                                        errorCode = "91000050";
                                    }

                                }
                                else
                                {
                                    // GetVolumeAttributes returned null for the old root volume.
                                    errorCode = "91000040";
                                }
                            }
                            else
                            {
                                // TakeSnapshot returned null.
                                errorCode = "91000030";
                            }

                        }
                        else
                        {
                            // DetachVolume returned false.
                            errorCode = "91000020";
                        }
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                // An exception at any step skips the restore steps above. The instance is left in
                // whatever state the swap had reached.
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Snapshots the volume in the instance's first block-device mapping, waits for the
        /// snapshot to complete, tags it with the machine name and owner, and returns its id as
        /// snapShotId.
        /// </summary>
        public string TakeSnapshot(string jsonInput, string vmSnapshotObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            // Starts as an empty string, but a null result from TakeSnapshot replaces it. Because
            // of NullValueHandling.Ignore, the snapShotId member is then left out of the response.
            var snapShotId = String.Empty;
            try
            {
                if (!String.IsNullOrEmpty(vmSnapshotObject))
                {

                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);

                    if (isSuccess)
                    {
                        //translating provided vmSnapshotObject string to object
                        dynamic vmSnapshotObj = Newtonsoft.Json.Linq.JObject.Parse(vmSnapshotObject);
                        string vmInstanceId = Convert.ToString(vmSnapshotObj.InstanceId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //retrieving the instance attributes
                        var instanceAttrbs = objHcAwsEC2.GetInstanceAttributes(region, vmInstanceId);
                        //retreving the volume id
                        var rootVolid = instanceAttrbs.BlockDeviceMappings[0].Ebs.VolumeId;
                        //taking snapshot of the volumeid
                        snapShotId = objHcAwsEC2.TakeSnapshot(region, rootVolid, "Snap Shot Description");
                        // A null id sets IsSuccess false with an empty ErrorCode. Nothing was
                        // created, so there is nothing to clean up.
                        if (snapShotId == null)
                        {
                            isSuccess = false;
                        }
                        else
                        {
                            // Tags are applied only after the snapshot completes.
                            objHcAwsEC2.waitForSnapshotCompletion(region, snapShotId);
                            //assigning tags to the snapshot
                            var assignTags = new List<HcTag>();
                            //machine name is taken from the snapshot object
                            assignTags.Add(new HcTag(TagConst.MachineName, vmSnapshotObj.MachineName.ToString()));
                            //owner name is taken from the snapshot object
                            assignTags.Add(new HcTag(TagConst.MachineOwner, vmSnapshotObj.OwnerName.ToString()));
                            // Both tag values come from the snapshot object's MachineName and
                            // OwnerName properties.
                            objHcAwsEC2.AssignTag(region, snapShotId, assignTags);
                        }
                    }
                    else
                    {
                        errorCode = "91000000";
                    }

                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            // snapShotId is the only extra field. It is "" when the config or input checks fail.
            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage,
                snapShotId = snapShotId
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Restores an instance's root disk from a snapshot. It creates a volume from the snapshot
        /// with the current root volume's size, type and IOPS in the same zone, swaps it in at the
        /// root device name, and deletes the old volume on success. The snapshot itself is kept.
        /// Failures after the detach reattach the original.
        /// </summary>
        public string ApplySnapshot(string jsonInput, string vmSnapshotObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(vmSnapshotObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {
                        //translating provided vmSnapshotObject string to object
                        dynamic vmSnapshotObj = Newtonsoft.Json.Linq.JObject.Parse(vmSnapshotObject);
                        string vmiaasinstanceRefId = Convert.ToString(vmSnapshotObj.InstanceId);
                        string vmiaasSnapShotId = Convert.ToString(vmSnapshotObj.SnapshotId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //retrievies the instance attributes
                        var instanceAttrbs = objHcAwsEC2.GetInstanceAttributes(region, vmiaasinstanceRefId);
                        // As in the other methods, the first block-device mapping is taken as the
                        // root volume, while the device name comes from RootDeviceName.
                        var rootVolId = instanceAttrbs.BlockDeviceMappings[0].Ebs.VolumeId;
                        var oldRootDeviceName = instanceAttrbs.RootDeviceName;
                        var rootVolZone = instanceAttrbs.Placement.AvailabilityZone;
                        // Read before detaching, so the replacement can copy the size, type and
                        // IOPS. A null size or IOPS becomes 0.
                        var rootVolInst = objHcAwsEC2.GetVolumeAttributes(region, rootVolId);
                        if (rootVolInst == null)
                        {
                            isSuccess = false;
                        }
                        if (isSuccess)
                        {
                            // A failed detach leaves the instance untouched and reports 91000020.
                            if (!objHcAwsEC2.DetachVolume(region, rootVolId))
                            {
                                isSuccess = false;
                            }
                            if (isSuccess)
                            {
                                //create the volume using the snapshot id and root volume insatnce attributes
                                var newRootVolId = objHcAwsEC2.CreateVolume(region, vmiaasSnapShotId, rootVolZone, rootVolInst.Size ?? 0,
                                    rootVolInst.VolumeType.Value, rootVolInst.Iops ?? 0);
                                //Volume cannot be created
                                if (newRootVolId == null)
                                {
                                    // Volume creation failed, so the original volume is reattached
                                    // and 91000050 is reported.
                                    objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefId, oldRootDeviceName, rootVolId);
                                    isSuccess = false;
                                }
                                if (isSuccess)
                                {
                                    //wait until the new root volume is created
                                    objHcAwsEC2.waitForVolumeCompletion(region, newRootVolId);
                                    //attach the new volume
                                    if (!objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefId, oldRootDeviceName, newRootVolId))
                                    {
                                        //if attaching of new Vol id failes then destroy the volume
                                        objHcAwsEC2.DeleteVolume(region, newRootVolId);
                                        // The new volume is deleted and the original reattached.
                                        // The snapshot is never deleted in this method.
                                        objHcAwsEC2.AttachVolume(region, vmiaasinstanceRefId, oldRootDeviceName, rootVolId);
                                        isSuccess = false;
                                    }
                                    // The old root volume is deleted only after the new one is
                                    // attached.
                                    if (isSuccess)
                                    {
                                        //if the attaching is a success then destroy older volume
                                        objHcAwsEC2.DeleteVolume(region, rootVolId);
                                    }
                                    else
                                    {
                                        // Attaching the restored volume failed.
                                        errorCode = "91000060";
                                    }
                                }
                                else
                                {
                                    // CreateVolume returned null.
                                    errorCode = "91000050";
                                }
                            }
                            else
                            {
                                // DetachVolume returned false.
                                errorCode = "91000020";
                            }
                        }
                        else
                        {
                            // GetVolumeAttributes returned null, so nothing was detached.
                            errorCode = "91000040";
                        }
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            // The members are in a different order than in the other responses, but the JSON
            // property names are the same.
            var obReturn = new
            {
                IsSuccess = isSuccess,
                ExceptionMessage = ifLocalExceptionMessage,
                ErrorCode = errorCode

            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Deletes a snapshot by its SnapshotId. It also sets a code on success (71100261) as well
        /// as on failure (71100260). Any exception gives 71100420.
        /// </summary>
        public string DeleteSnapshot(string jsonInput, string vmSnapshotObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!String.IsNullOrEmpty(vmSnapshotObject))
                {

                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);

                    if (isSuccess)
                    {
                        //translating provided vmSnapshotObject string to object
                        dynamic vmSnapshotObj = Newtonsoft.Json.Linq.JObject.Parse(vmSnapshotObject);
                        string snpShotId = Convert.ToString(vmSnapshotObj.SnapshotId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        // The boolean from DeleteSnapshot alone decides between the two codes
                        // below.
                        isSuccess = objHcAwsEC2.DeleteSnapshot(region, snpShotId);
                        if (isSuccess)
                        {
                            errorCode = "71100261";
                        }
                        else
                        {
                            errorCode = "71100260";
                        }
                    }
                    else
                    {
                        errorCode = "91000000";
                    }

                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                // An exception replaces any code set earlier, including one from a failed
                // configuration parse.
                errorCode = "71100420";
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ExceptionMessage = ifLocalExceptionMessage,
                ErrorCode = errorCode
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Creates an EC2 key pair named by PairName and returns its private key material as
        /// PemKey. It uses the raw EC2 client rather than an HcAwsEC2 helper. A non-OK HTTP status
        /// gives 91000070, and a response without a KeyPair gives 91000080.
        /// </summary>
        public string CreateKeyPair(string jsonInput, string keyPairObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            var pemKey = "";
            try
            {
                if (!String.IsNullOrEmpty(keyPairObject))
                {

                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);

                    if (isSuccess)
                    {
                        //translating provided keyPairObject string to object
                        dynamic keyPairObj = Newtonsoft.Json.Linq.JObject.Parse(keyPairObject);
                        string pairName = Convert.ToString(keyPairObj.PairName);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        // Only the region endpoint is used here. No Region object is built for
                        // this operation.
                        var objAmazone = objHcAwsEC2.GetAmazonClient(regionEndpoint);
                        var request = new CreateKeyPairRequest(pairName);
                        var response = objAmazone.CreateKeyPair(request);
                        // The status code is checked before the key pair. Exceptions from the
                        // request go to the catch instead.
                        if (response.HttpStatusCode.Equals(HttpStatusCode.OK))
                        {
                            if (response.KeyPair != null)
                            {
                                // EC2 returns the private key only in the create response, so this
                                // value is the caller's only copy.
                                pemKey = response.KeyPair.KeyMaterial;
                            }
                            else
                            {
                                isSuccess = false;
                                errorCode = "91000080";
                            }
                        }
                        else
                        {
                            isSuccess = false;
                            errorCode = "91000070";
                        }
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }
            // PemKey is "" on every failure path.
            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage,
                PemKey = pemKey
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Looks up an AMI by IaasRefId and returns its platform, image location and first-volume
        /// size as strings. An image that is not found gives 71100002.
        /// </summary>
        public string GetImageInfo(string jsonInput, string imageObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            string osType = string.Empty, imagePath = string.Empty, hardDiskSize = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(imageObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {
                        //translating provided imageObject string to object
                        dynamic imageObj = Newtonsoft.Json.Linq.JObject.Parse(imageObject);
                        // IaasRefId is passed to AmiInfo as the image id.
                        string amiId = Convert.ToString(imageObj.IaasRefId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var image = objHcAwsEC2.AmiInfo(region, amiId);
                        if (image == null)
                        {
                            errorCode = "71100002";
                            isSuccess = false;
                        }
                        else
                        {
                            // When the image has no Platform, reading .Value throws, the empty
                            // catch swallows it, and osType stays "".
                            try
                            {
                                osType = image.Platform.Value;
                            }
                            catch
                            {
                            }
                            imagePath = image.ImageLocation;
                            // The size comes from the first block-device mapping, converted to a
                            // string. AddVirtualMachine instead picks the mapping whose name
                            // matches RootDeviceName.
                            hardDiskSize = Convert.ToString(image.BlockDeviceMappings[0].Ebs.VolumeSize);
                        }

                    }
                    else
                    {
                        errorCode = "91000000";
                    }

                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage,
                OsType = osType,
                ImagePath = imagePath,
                HardDiskSize = hardDiskSize
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Starts an instance and waits until it reports Running. A false result from StartInstance
        /// gives 91000100.
        /// </summary>
        public string StartVirtualMachine(string jsonInput, string machineObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(machineObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {
                        //translating provided machineObject string to object
                        dynamic machineObj = Newtonsoft.Json.Linq.JObject.Parse(machineObject);
                        string vmInstanceId = Convert.ToString(machineObj.InstanceId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //Start the instance
                        isSuccess = objHcAwsEC2.StartInstance(region, vmInstanceId);
                        // Polls every 3 seconds with no upper bound, then pauses 3 more seconds.
                        // An instance that never reaches Running keeps the call blocked.
                        if (isSuccess)
                        {
                            Instance iaasInstance;
                            //wait until the instance is in running status
                            do
                            {
                                System.Threading.Thread.Sleep(3000);
                                iaasInstance = objHcAwsEC2.GetInstanceAttributes(region, vmInstanceId);
                            } while (!iaasInstance.State.Name.Equals(InstanceStateName.Running));
                            System.Threading.Thread.Sleep(3000);
                        }
                        else
                        {
                            // StartInstance returned false, so the wait loop is skipped.
                            errorCode = "91000100";
                        }

                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Stops an instance and returns without waiting for the Stopped state. A false result
        /// gives IsSuccess false with an empty ErrorCode.
        /// </summary>
        public string StopVirtualMachine(string jsonInput, string machineObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(machineObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {

                        //translating provided machineObject string to object
                        dynamic machineObj = Newtonsoft.Json.Linq.JObject.Parse(machineObject);
                        string vmInstanceId = Convert.ToString(machineObj.InstanceId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //stop the instance
                        isSuccess = objHcAwsEC2.StopInstance(region, vmInstanceId);
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Reboots an instance and returns right away. As with stop, a false result leaves
        /// ErrorCode empty.
        /// </summary>
        public string RebootVirtualMachine(string jsonInput, string machineObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            try
            {
                if (!string.IsNullOrEmpty(machineObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {

                        //translating provided machineObject string to object
                        dynamic machineObj = Newtonsoft.Json.Linq.JObject.Parse(machineObject);
                        string vmInstanceId = Convert.ToString(machineObj.InstanceId);
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        //reboot the instance
                        isSuccess = objHcAwsEC2.RebootInstance(region, vmInstanceId);
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Retrieves an instance's Windows administrator password, passing along the PrivateKey
        /// from the machine object. Success means only that a non-empty password came back.
        /// </summary>
        public string GetWindwosAdministratorPassword(string jsonInput, string machineObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            var passWord = "";
            try
            {
                if (!string.IsNullOrEmpty(machineObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {

                        //translating provided machineObject string to object
                        dynamic machineObj = Newtonsoft.Json.Linq.JObject.Parse(machineObject);
                        string vmInstanceId = Convert.ToString(machineObj.InstanceId);
                        string privateKey = Convert.ToString(machineObj.PrivateKey);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        passWord = objHcAwsEC2.getAdministratorPassword(region, vmInstanceId, privateKey);
                        // An empty password gives IsSuccess false with an empty ErrorCode.
                        isSuccess = !string.IsNullOrEmpty(passWord);
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            // The password is returned as plain text in the response JSON.
            var obReturn = new
            {
                IsSuccess = isSuccess,
                Password = passWord,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }

        /// <summary>
        /// Reports an instance's current state name as State. IsSuccess is the configuration-parse
        /// result unless reading the attributes throws.
        /// </summary>
        public string GetVMStatus(string jsonInput, string machineObject)
        {
            var errorCode = "";
            var isSuccess = false;
            var ifLocalExceptionMessage = "";
            var vmStatus = "";
            try
            {
                if (!string.IsNullOrEmpty(machineObject))
                {
                    //translating provided config string to object
                    string securityGroupId, accessKeyId, secretAccessKey, regionName, regionEndpoint, subnetId;
                    isSuccess = GetConfigurationData(jsonInput, out securityGroupId, out accessKeyId, out secretAccessKey, out regionName, out regionEndpoint, out subnetId);
                    if (isSuccess)
                    {

                        //translating provided machineObject string to object
                        dynamic machineObj = Newtonsoft.Json.Linq.JObject.Parse(machineObject);
                        string vmInstanceId = Convert.ToString(machineObj.InstanceId);
                        var region = new Region()
                        {
                            RegionName = regionName,
                            Endpoint = regionEndpoint
                        };
                        var objHcAwsEC2 = new HcAwsEC2(secretAccessKey, accessKeyId);
                        var instanceattr = objHcAwsEC2.GetInstanceAttributes(region, vmInstanceId);
                        // The state name's string form, such as "running", goes out unchanged.
                        vmStatus = instanceattr.State.Name.ToString();

                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }

            }
            catch (Exception e)
            {
                isSuccess = false;
                ifLocalExceptionMessage = e.Message;
            }

            var obReturn = new
            {
                IsSuccess = isSuccess,
                ErrorCode = errorCode,
                ExceptionMessage = ifLocalExceptionMessage,
                State = vmStatus
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obReturn, Newtonsoft.Json.Formatting.None,
                                  new Newtonsoft.Json.JsonSerializerSettings
                                  {
                                      NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                  });
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Method to get AWS Bucket information
        /// </summary>
        private bool GetBucketInfo(string jsonInput, out string bucketName, out string fileName, out string extensiontype, out string filePath, out string accessKeyId, out string secretAccessKey)
        {
            // Reads a flat bucket configuration (not the key/value list used elsewhere) into
            // separate strings. It returns false for empty input, input that deserializes to null,
            // or an exception. The callers below do not check the result, so they go on with the
            // empty strings.
            var retValue = false;
            bucketName = fileName = extensiontype = filePath = accessKeyId = secretAccessKey = "";
            try
            {
                if (string.IsNullOrEmpty(jsonInput)) return retValue;
                var config = JsonConvert.DeserializeObject<IaasBucketConfig>(jsonInput);
                if (config == null) return retValue;
                bucketName = config.BucketName;
                fileName = config.FileName;
                accessKeyId = config.AccessId;
                secretAccessKey = config.SecretKey;
                filePath = config.FilePath;
                extensiontype = config.ExtensionType;
                retValue = true;
            }
            catch (Exception)
            {
                retValue = false;
            }
            return retValue;
        }


        /// <summary>
        /// Checking the iaas bucket exist
        /// </summary>
        public bool IsIaaSBucketFileExist(string jsonInput, out string modificationTime, out string filesize)
        {
            // Both out values start empty and are filled only by the S3 helper through ref.
            var retValue = false;
            modificationTime = "";
            filesize = "";
            try
            {
                if (!string.IsNullOrEmpty(jsonInput))
                {
                    string filename, extensiontype, bucketName, filepath, accessKeyId, secretAccessKey;

                    GetBucketInfo(jsonInput, out bucketName, out filename, out extensiontype, out filepath, out accessKeyId,
                                  out secretAccessKey);
                    // The extension is appended as given, with no separator added. For example,
                    // FileName "disk" and ExtensionType ".vhd" give "disk.vhd", while "vhd" would
                    // give "diskvhd".
                    filename = filename + extensiontype;
                    var hcs3 = new HcAwsS3(secretAccessKey, accessKeyId);
                    // The helper fills the modification time and size only through these ref
                    // arguments.
                    if (hcs3.IsIaaSBucketFileExist(bucketName, filename, ref modificationTime, ref filesize))
                    {
                        retValue = true;
                    }

                }
                else
                {
                    retValue = false;
                }

            }
            catch (Exception)
            {
                // Any exception gives false. The out values may already hold whatever the helper
                // wrote before it threw.
                retValue = false;
            }
            return retValue;
        }


        /// <summary>
        /// Fetching the IaaS Bucket File
        /// </summary>
        public bool FetchIaaSBucketFile(string jsonInput, out string errorCode)
        {
            // errorCode is "" on every path, so callers can rely only on the boolean.
            string filename, extensiontype, bucketName, filepath, accessKeyId, secretAccessKey;
            var retValue = false;
            errorCode = "";
            try
            {
                GetBucketInfo(jsonInput, out bucketName, out filename, out extensiontype, out filepath, out accessKeyId,
                                  out secretAccessKey);
                // Joined the same way as in IsIaaSBucketFileExist, so the extension must include
                // any dot it needs.
                filename = filename + extensiontype;

                var hcs3 = new HcAwsS3(secretAccessKey, accessKeyId);

                // Passes the bucket, the combined file name and FilePath to the S3 helper. Its
                // boolean becomes the result, and exceptions give false.
                if (hcs3.FetchIaaSBucketFile(bucketName, filename, filepath))
                {
                    retValue = true;
                    errorCode = "";
                }

            }
            catch (Exception)
            {
                retValue = false;
            }
            return retValue;
        }
        #endregion
    }
}
