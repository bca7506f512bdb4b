using HC.Common.Hooks.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    public class AmazonInputTests
    {
        [Theory]
        [InlineData("AddVirtualMachine")]
        [InlineData("DeleteVirtualMachine")]
        [InlineData("EditVirtualMachine")]
        [InlineData("ExpandHardDisk")]
        [InlineData("TakeSnapshot")]
        [InlineData("ApplySnapshot")]
        [InlineData("DeleteSnapshot")]
        [InlineData("CreateKeyPair")]
        [InlineData("GetImageInfo")]
        [InlineData("StartVirtualMachine")]
        [InlineData("StopVirtualMachine")]
        [InlineData("RebootVirtualMachine")]
        [InlineData("GetWindwosAdministratorPassword")]
        [InlineData("GetVMStatus")]
        public void ActionRejectsEmptyMachineObjectAndUnparsableConfiguration(string action)
        {
            var method = typeof(IVirtualization).GetMethod(action);
            var amazon = Host.Resolve("amazon");
            string Call(string config, string machine) => (string)method.Invoke(amazon, new object[] { config, machine });

            var empty = JObject.Parse(Call(Host.Form("", "region", "x/y"), ""));
            Assert.False((bool)empty["IsSuccess"]);
            Assert.Equal("91000010", (string)empty["ErrorCode"]);

            var unparsable = JObject.Parse(Call("{not json", "{\"InstanceId\":\"i-1\"}"));
            Assert.False((bool)unparsable["IsSuccess"]);
            Assert.Equal("91000000", (string)unparsable["ErrorCode"]);
        }
    }
}
