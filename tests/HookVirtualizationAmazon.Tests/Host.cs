using Autofac;
using HC.Common.Hooks.Interfaces;
using HookVirtualizationAmazon.Module;
using Newtonsoft.Json.Linq;

namespace HookVirtualizationAmazon.Tests
{
    /// <summary>Does the host's part: a container with AmazonModule, providers resolved by name.</summary>
    public static class Host
    {
        private static readonly IContainer Container = Build();

        private static IContainer Build()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<AmazonModule>();
            return builder.Build();
        }

        public static IVirtualization Resolve(string name) => Container.ResolveNamed<IVirtualization>(name);

        /// <summary>The JSON of a form step: StepName and its Data pairs given as name, value, name, value...</summary>
        public static string Form(string stepName, params string[] pairs)
        {
            var data = new JArray();
            for (var i = 0; i < pairs.Length; i += 2)
            {
                data.Add(new JObject { ["SystemName"] = pairs[i], ["Value"] = pairs[i + 1] });
            }
            return new JObject { ["StepName"] = stepName, ["Data"] = data }.ToString();
        }
    }
}
