/*
 * Checks, for both providers, that the first configuration step returns a form that is not the
 * last step. That step is asked for with an empty step name and no data pairs. Its controls must
 * be the two credential fields and a validate button wired to the ValidateCredentials step.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    public class FormTests
    {
        [Theory]
        [InlineData("amazon", "accesskeyid", "secretaccesskey")]
        [InlineData("azure", "azureusername", "azureuserpassword")]
        public void FirstStepWithoutStoredKeysShowsCredentialFieldsAndValidateButton(string provider, string user, string secret)
        {
            var form = JObject.Parse(Host.Resolve(provider).GetConfigurationMetaData(Host.Form(""), out var errorCode));

            Assert.Equal("91000171", errorCode);
            Assert.False((bool)form["IsLast"]);
            var controls = form["Controls"].ToArray();
            // Assert.Equal compares these sequences in order, so the control order is also fixed.
            Assert.Equal(new[] { user, secret, "btnvalidate" }, controls.Select(c => (string)c["SystemName"]));
            Assert.Equal("ValidateCredentials", (string)controls[2]["StepName"]["StepName"]);
            Assert.Equal("onclick", (string)controls[2]["StepName"]["Event"]);
        }
    }
}
