/*
 * Checks that the container built with AmazonModule resolves the names amazon and azure to their
 * concrete provider types.
 */
using Xunit;

namespace HookVirtualizationAmazon.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ModuleResolvesBothProvidersByName()
        {
            Assert.IsType<Amazon.Amazon>(Host.Resolve("amazon"));
            Assert.IsType<Azure.Azure>(Host.Resolve("azure"));
        }
    }
}
