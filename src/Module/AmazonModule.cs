/*
 * Registers the Amazon and Azure classes in Autofac as IVirtualization under the names "amazon"
 * and "azure", so a caller picks one by resolving that name.
 */
#region References

using Autofac;
using HC.Common.Hooks.Interfaces;
using HookVirtualizationAmazon.Amazon;
using HookVirtualizationAmazon.Azure;

#endregion

namespace HookVirtualizationAmazon.Module
{
    public class AmazonModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Amazon.Amazon>().Named<IVirtualization>("amazon");
            builder.RegisterType<Azure.Azure>().Named<IVirtualization>("azure");
        }
    }
}
