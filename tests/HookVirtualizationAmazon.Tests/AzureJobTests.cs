/*
 * Runs the Azure provider's jobs and checks their effect in the state file through
 * AzureCloud.State and Resource. Jobs answer with JSON carrying returnValue, errorMessage,
 * errorCode and job fields. Form steps answer with a form whose Controls hold comma-separated
 * options. Several tests stop and start the shared machine in no fixed order, so each one that
 * needs a power state sets it first. ExpandHardDisk needs the machine stopped, and the error test
 * relies on a running machine refusing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using HC.Common.Hooks.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    /// <summary>Every Azure job through the handler's PowerShell against the Azure stand-in.</summary>
    public class AzureJobTests : IClassFixture<AzureCloud>
    {
        private readonly AzureCloud cloud;

        public AzureJobTests(AzureCloud cloud) => this.cloud = cloud;

        /// <summary>
        /// Sends only {"MachineName": ...} for the jobs that need nothing else.
        /// </summary>
        private object Vm => new { cloud.MachineName };

        private static void Succeeded(JObject result) => Assert.True((bool)result["returnValue"], result.ToString());

        private static string Options(string formJson, string name) =>
            (string)JObject.Parse(formJson)["Controls"].Single(c => (string)c["SystemName"] == name)["Value"];

        /// <summary>
        /// The username and password always come first, then any extra pairs. Every step must give
        /// the same success code and a form with IsLast set.
        /// </summary>
        private string AccountForm(string step, params string[] more)
        {
            var json = cloud.Azure.GetConfigurationMetaData(Host.Form(step, new[] { "azureusername", AzureCloud.User, "azureuserpassword", AzureCloud.Password }.Concat(more).ToArray()), out var errorCode);
            Assert.Equal("91000171", errorCode);
            Assert.True((bool)JObject.Parse(json)["IsLast"]);
            return json;
        }

        [Fact]
        public void AccountFormValidateCredentialsFillsCascadeWithDefaults()
        {
            // With only credentials, the cascade is filled using the first subscription, network
            // group and virtual network as defaults.
            var form = AccountForm("ValidateCredentials");
            Assert.Equal(AzureCloud.Subscription + "," + AzureCloud.EmptySubscription, Options(form, "azuresubscriptionId"));
            Assert.Equal("hc-network", Options(form, "azurenetworkresourcegroup").Split(',')[0]);
            Assert.Equal("hc-vnet", Options(form, "azurevirtualnetworkname"));
            Assert.Equal("frontend,backend", Options(form, "azuresubnetname"));
            Assert.Contains("East US", Options(form, "azurelocation").Split(','));
        }

        [Fact]
        public void AccountFormLoadStepsFollowTheChoiceOrShowPlaceholders()
        {
            // A subscription with no network gets placeholder texts instead of options.
            var empty = AccountForm("LoadSubscriptionsDetail", "azuresubscriptionId", AzureCloud.EmptySubscription);
            Assert.Equal("No network resource group found", Options(empty, "azurenetworkresourcegroup"));
            Assert.Equal("No virtual network name found", Options(empty, "azurevirtualnetworkname"));
            Assert.Equal("No subnet name found", Options(empty, "azuresubnetname"));

            // Each later load step needs the choices of the steps before it.
            var network = AccountForm("LoadNetworkResourceDetail", "azuresubscriptionId", AzureCloud.Subscription, "azurenetworkresourcegroup", "hc-network");
            Assert.Equal("hc-vnet", Options(network, "azurevirtualnetworkname"));
            Assert.Equal("frontend,backend", Options(network, "azuresubnetname"));

            var vnet = AccountForm("LoadVirtualNetworkDetail", "azuresubscriptionId", AzureCloud.Subscription,
                "azurenetworkresourcegroup", "hc-network", "azurevirtualnetworkname", "hc-vnet");
            Assert.Equal("frontend,backend", Options(vnet, "azuresubnetname"));
            Assert.Contains("West Europe", Options(vnet, "azurelocation").Split(','));
        }

        [Fact]
        public void OsTemplateFormListsPublishersOffersSkusAndVersions()
        {
            string Step(string step, params string[] data)
            {
                // GetOSTemplateConfigMetaData is not part of IVirtualization, so the provider is
                // cast to Azure.Azure. The method takes the template form plus the account Config.
                var json = ((Azure.Azure)cloud.Azure).GetOSTemplateConfigMetaData(Host.Form(step, data), cloud.Config, out var errorCode);
                Assert.Equal("91000171", errorCode);
                return json;
            }
            // The empty step lists publishers and fills the rest from the first choices:
            // Canonical, then its first offer, first sku and that sku's version.
            var first = Step("");
            Assert.Equal("Canonical,MicrosoftWindowsServer,OpenLogic", Options(first, "azurepublisher"));
            Assert.Equal("UbuntuServer", Options(first, "azureoffer"));
            Assert.Equal("14.04.5-LTS,16.04-LTS", Options(first, "azureskus"));
            Assert.Equal("14.04.201705160", Options(first, "azureversion"));

            var publisher = Step("LoadPublisherDetails", "azurepublisher", "MicrosoftWindowsServer");
            Assert.Equal("WindowsServer", Options(publisher, "azureoffer"));
            Assert.Equal("2012-R2-Datacenter,2016-Datacenter", Options(publisher, "azureskus"));

            var offer = Step("LoadOfferDetails", "azurepublisher", "Canonical", "azureoffer", "UbuntuServer");
            Assert.Equal("14.04.5-LTS,16.04-LTS", Options(offer, "azureskus"));

            // Choosing a sku lists its versions and both OS types.
            var sku = Step("LoadSkusDetails", "azurepublisher", "Canonical", "azureoffer", "UbuntuServer", "azureskus", "16.04-LTS");
            Assert.Equal("16.04.201705160,16.04.201706100", Options(sku, "azureversion"));
            Assert.Equal("Windows,Linux", Options(sku, "azureostype"));
        }

        [Fact]
        public void AddVirtualMachineCreatesRunningTaggedMachineAndGrowsDisk()
        {
            var name = AzureCloud.NewMachineName();
            var added = cloud.Add(name, "Linux", "60");
            Succeeded(added);
            Assert.NotNull(AzureCloud.Resource("resourceGroups", name + "_RG"));
            var vm = AzureCloud.Resource("virtualMachines", name);
            Assert.Equal("running", (string)vm["power"]);
            // The 60 GB request must grow the OS disk.
            Assert.Equal(60, (int)vm["osDisk"]["diskSizeGB"]);
            // The public IP is found by the name machine + "-public-nic-ip1". Its address must
            // match the job's vmIpAddress.
            var ip = AzureCloud.Resource("publicIps", name + "-public-nic-ip1");
            Assert.Equal((string)ip["ipAddress"], (string)added["vmIpAddress"]);
            // The storage account is matched by resource group, not by name.
            var storage = AzureCloud.State()["storageAccounts"].Single(s => (string)s["resourceGroup"] == name + "_RG");
            foreach (var resource in new[] { vm, ip, storage })
            {
                Assert.Equal(name, (string)resource["tags"]["Name"]);
                Assert.Equal("alice", (string)resource["tags"]["Owner"]);
            }
        }

        [Fact]
        public void DeleteVirtualMachineRemovesItsGroup()
        {
            var name = AzureCloud.NewMachineName();
            Succeeded(cloud.Add(name, "Linux", "30"));
            // Deleting must remove both the machine's resource group and the machine.
            Succeeded(cloud.Machine(cloud.Azure.DeleteVirtualMachine, new { MachineName = name }));
            Assert.Null(AzureCloud.Resource("resourceGroups", name + "_RG"));
            Assert.Null(AzureCloud.Resource("virtualMachines", name));
        }

        [Fact]
        public void EditVirtualMachineChangesSize()
        {
            Succeeded(cloud.Machine(cloud.Azure.EditVirtualMachine, new { cloud.MachineName, InstanceType = "Standard_D2" }));
            Assert.Equal("Standard_D2", (string)AzureCloud.Resource("virtualMachines", cloud.MachineName)["vmSize"]);
        }

        [Fact]
        public void ExpandHardDiskGrowsDiskOfStoppedMachine()
        {
            // Stopping first meets ExpandHardDisk's need for a stopped machine, which
            // ErrorPathsReportTheirFailures checks.
            Succeeded(cloud.Machine(cloud.Azure.StopVirtualMachine, Vm));
            Succeeded(cloud.Machine(cloud.Azure.ExpandHardDisk, new { cloud.MachineName, HardDriveSize = "150" }));
            Assert.Equal(150, (int)AzureCloud.Resource("virtualMachines", cloud.MachineName)["osDisk"]["diskSizeGB"]);
        }

        [Fact]
        public void StartVirtualMachineReturnsNewAddress()
        {
            Succeeded(cloud.Machine(cloud.Azure.StopVirtualMachine, Vm));
            var started = cloud.Machine(cloud.Azure.StartVirtualMachine, Vm);
            Succeeded(started);
            Assert.Equal("running", (string)AzureCloud.Resource("virtualMachines", cloud.MachineName)["power"]);
            // Start must return the address the state now holds for the machine's public IP.
            Assert.Equal((string)AzureCloud.Resource("publicIps", cloud.MachineName + "-public-nic-ip1")["ipAddress"], (string)started["vmIpAddress"]);
        }

        [Fact]
        public void StopVirtualMachineDeallocatesAndReleasesAddress()
        {
            Succeeded(cloud.Machine(cloud.Azure.StopVirtualMachine, Vm));
            Assert.Equal("deallocated", (string)AzureCloud.Resource("virtualMachines", cloud.MachineName)["power"]);
            // After stop the public IP's address is JSON null.
            Assert.Equal(JTokenType.Null, AzureCloud.Resource("publicIps", cloud.MachineName + "-public-nic-ip1")["ipAddress"].Type);
        }

        [Fact]
        public void RebootVirtualMachineLeavesItRunning()
        {
            Succeeded(cloud.Machine(cloud.Azure.RebootVirtualMachine, Vm));
            Assert.Equal("running", (string)AzureCloud.Resource("virtualMachines", cloud.MachineName)["power"]);
        }

        private static List<Runspace> Runspaces()
        {
            using var ps = PowerShell.Create();
            // Get-Runspace lists the runspaces in this process; the query's own runspace is left
            // out.
            return ps.AddCommand("Get-Runspace").Invoke<Runspace>().Where(r => r != ps.Runspace).ToList();
        }

        [Fact]
        public void GetVMStatusReportsRunningOrDeallocated()
        {
            Succeeded(cloud.Machine(cloud.Azure.StartVirtualMachine, Vm));
            // Runspace IDs taken before the status query, so the ones opened afterwards can be
            // picked out.
            var before = Runspaces().Select(r => r.InstanceId).ToHashSet();
            Assert.Equal("VM running", (string)cloud.Machine(cloud.Azure.GetVMStatus, Vm)["status"]);
            // Other test classes' handlers close within seconds; the status query's must close too.
            var opened = Runspaces().Where(r => !before.Contains(r.InstanceId)).ToList();
            // Waits up to 30 seconds for every newly opened runspace to reach Closed.
            Assert.True(SpinWait.SpinUntil(() => opened.All(r => r.RunspaceStateInfo.State == RunspaceState.Closed), TimeSpan.FromSeconds(30)));
            Succeeded(cloud.Machine(cloud.Azure.StopVirtualMachine, Vm));
            Assert.Equal("VM deallocated", (string)cloud.Machine(cloud.Azure.GetVMStatus, Vm)["status"]);
        }

        [Fact]
        public void ErrorPathsReportTheirFailures()
        {
            // A wrong password must fail validation with 91000150.
            cloud.Azure.GetConfigurationMetaData(Host.Form("ValidateCredentials", "azureusername", AzureCloud.User, "azureuserpassword", "wrong"), out var errorCode);
            Assert.Equal("91000150", errorCode);

            Succeeded(cloud.Machine(cloud.Azure.StartVirtualMachine, Vm));
            // A running machine must refuse a disk expansion with a message containing "should be
            // stopped".
            var expand = cloud.Machine(cloud.Azure.ExpandHardDisk, new { cloud.MachineName, HardDriveSize = "200" });
            Assert.False((bool)expand["returnValue"]);
            Assert.Contains("should be stopped", (string)expand["errorMessage"]);

            // Adding a machine name that already exists fails with errorCode 00000000.
            var again = cloud.Add(cloud.MachineName, "Windows", "30");
            Assert.False((bool)again["returnValue"]);
            Assert.Equal("00000000", (string)again["errorCode"]);

            foreach (var member in new[] { "TakeSnapshot", "ApplySnapshot", "DeleteSnapshot", "CreateKeyPair", "GetImageInfo",
                         "GetWindwosAdministratorPassword", "IsIaaSBucketFileExist", "FetchIaaSBucketFile" })
            {
                var method = typeof(IVirtualization).GetMethod(member);
                // Each listed member gets Config for every argument, out parameters included.
                // Reflection wraps the member's NotSupportedException in a
                // TargetInvocationException.
                var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => method.Invoke(cloud.Azure, method.GetParameters().Select(p => (object)cloud.Config).ToArray()));
                Assert.IsType<NotSupportedException>(error.InnerException);
            }
        }
    }
}
