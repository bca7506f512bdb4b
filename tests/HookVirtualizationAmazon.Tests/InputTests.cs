/*
 * Calls each listed IVirtualization action by reflection on both providers, passing a
 * configuration and a machine string. It checks that two malformed inputs are rejected with
 * specific error codes. One is a parsable configuration with an empty machine string, the other a
 * non-JSON configuration with a well-formed machine object.
 */
using System;
using HC.Common.Hooks.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    public class InputTests
    {
        [Theory]
        [InlineData("amazon", "AddVirtualMachine")]
        [InlineData("amazon", "DeleteVirtualMachine")]
        [InlineData("amazon", "EditVirtualMachine")]
        [InlineData("amazon", "ExpandHardDisk")]
        [InlineData("amazon", "TakeSnapshot")]
        [InlineData("amazon", "ApplySnapshot")]
        [InlineData("amazon", "DeleteSnapshot")]
        [InlineData("amazon", "CreateKeyPair")]
        [InlineData("amazon", "GetImageInfo")]
        [InlineData("amazon", "StartVirtualMachine")]
        [InlineData("amazon", "StopVirtualMachine")]
        [InlineData("amazon", "RebootVirtualMachine")]
        [InlineData("amazon", "GetWindwosAdministratorPassword")]
        [InlineData("amazon", "GetVMStatus")]
        [InlineData("azure", "AddVirtualMachine")]
        [InlineData("azure", "DeleteVirtualMachine")]
        [InlineData("azure", "EditVirtualMachine")]
        [InlineData("azure", "ExpandHardDisk")]
        [InlineData("azure", "StartVirtualMachine")]
        [InlineData("azure", "StopVirtualMachine")]
        [InlineData("azure", "RebootVirtualMachine")]
        [InlineData("azure", "GetVMStatus")]
        public void ActionRejectsEmptyMachineObjectAndUnparsableConfiguration(string provider, string action)
        {
            // Action strings must match the interface method names exactly as spelled; GetMethod
            // returns null for an unmatched name and Invoke then throws.
            var method = typeof(IVirtualization).GetMethod(action);
            var virtualization = Host.Resolve(provider);
            // Amazon answers IsSuccess and ErrorCode, Azure returnValue and errorCode.
            void Rejected(string config, string machine, string expectedCode)
            {
                var result = JObject.Parse((string)method.Invoke(virtualization, new object[] { config, machine }));
                // The ?? falls back to returnValue only when IsSuccess is absent from the result.
                Assert.False((bool)(result["IsSuccess"] ?? result["returnValue"]));
                // OrdinalIgnoreCase lets one lookup match either casing of the error-code key.
                Assert.Equal(expectedCode, (string)result.GetValue("errorCode", StringComparison.OrdinalIgnoreCase));
            }

            // The configuration parses here, so the rejection comes from the empty machine string.
            Rejected(Host.Form("", "region", "x/y"), "", "91000010");
            // The machine object is well-formed here, so the rejection comes from the unparsable
            // configuration.
            Rejected("{not json", "{\"InstanceId\":\"i-1\",\"MachineName\":\"vm1\"}", "91000000");
        }
    }
}
