/*
 * Shared xUnit class fixture for the Azure job tests. Its constructor resolves the azure provider,
 * builds one account configuration (credentials, subscription, network group, virtual network,
 * subnet, location) and creates one Windows machine with a 30 GB disk for the class's tests. Add
 * and Machine call jobs. State and Resource read the JSON state file named by the AZURERM_STATE
 * environment variable, to see what a job changed.
 */
using System;
using System.IO;
using System.Linq;
using HC.Common.Hooks.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    /// <summary>
    /// The Azure stand-in as the tests see it: the seed account's configuration, the cloud's state
    /// (AZURERM_STATE) to check what a job did, and one machine that the tests share.
    /// </summary>
    public class AzureCloud
    {
        public const string User = "admin@hostco.example";
        public const string Password = "Azure#2026";
        public const string Subscription = "5b1c6a0e-1f1d-4c54-9a4e-3f0c2d7e8a11";
        /// <summary>
        /// AzureJobTests expects this subscription to list no network group, virtual network or
        /// subnet.
        /// </summary>
        public const string EmptySubscription = "9d2e7b4f-6a3c-4e1b-8f5d-2c7a9e1b3d22";

        public IVirtualization Azure { get; } = Host.Resolve("azure");
        public string Config { get; } = Host.Form("", "azureusername", User, "azureuserpassword", Password, "azuresubscriptionId", Subscription,
            "azurenetworkresourcegroup", "hc-network", "azurevirtualnetworkname", "hc-vnet", "azuresubnetname", "frontend", "azurelocation", "East US");
        public string MachineName { get; }

        public AzureCloud()
        {
            MachineName = NewMachineName();
            var added = Add(MachineName, "Windows", "30");
            // A failed add here fails every test in the class. Azure results use returnValue, not
            // IsSuccess.
            Assert.True((bool)added["returnValue"], added.ToString());
        }

        /// <summary>
        /// "vm" plus 6 hex digits. Tests derive the resource group as name + "_RG".
        /// </summary>
        public static string NewMachineName() => "vm" + Guid.NewGuid().ToString("N").Substring(0, 6);

        public JObject Add(string machineName, string osType, string hardDriveSize)
        {
            // Only the exact string "Windows" picks the Windows image; any other value gives the
            // Ubuntu image. The template form goes in as a string field.
            var template = osType == "Windows"
                ? Host.Form("", "azurepublisher", "MicrosoftWindowsServer", "azureoffer", "WindowsServer", "azureskus", "2016-Datacenter", "azureversion", "latest", "azureostype", osType)
                : Host.Form("", "azurepublisher", "Canonical", "azureoffer", "UbuntuServer", "azureskus", "16.04-LTS", "azureversion", "16.04.201706100", "azureostype", osType);
            return JObject.Parse(Azure.AddVirtualMachine(Config, new JObject
            {
                ["VmIaasInstanceTypeRefId"] = "Standard_A1", ["OwnerName"] = "alice", ["MachineName"] = machineName,
                ["AdminUserName"] = "hcadmin", ["AdminUserPassword"] = "Pa55w.rd!", ["HardDriveSize"] = hardDriveSize, ["OstemplateJson"] = template
            }.ToString()));
        }

        public JObject Machine(Func<string, string, string> job, object machine) =>
            JObject.Parse(job(Config, JObject.FromObject(machine).ToString()));

        /// <summary>
        /// The file is read again on each call, so every check sees the state after the latest job.
        /// File.ReadAllText throws when the variable is unset.
        /// </summary>
        public static JObject State() => JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("AZURERM_STATE")));

        /// <summary>
        /// Gives null when no resource of that kind has the name, and throws if two share it.
        /// </summary>
        public static JToken Resource(string kind, string name) =>
            State()[kind].SingleOrDefault(r => (string)r["name"] == name);
    }
}
