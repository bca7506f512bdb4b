// The example host: does the control panel's part. It builds the Autofac container with
// AmazonModule, resolves the named provider, finds the method by name on it, passes the JSON
// arguments in order to its string parameters, and prints the return value and then each out
// parameter as name=value.
//   usage: example <amazon|azure> <Method> '<json>' ['<json>' ...]
using System;
using System.Linq;
using Autofac;
using HC.Common.Hooks.Interfaces;
using HookVirtualizationAmazon.Module;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example <amazon|azure> <Method> '<json>' ['<json>' ...]");
    return 2;
}

var builder = new ContainerBuilder();
builder.RegisterModule<AmazonModule>();
using var container = builder.Build();
var provider = container.ResolveNamed<IVirtualization>(args[0]);

var method = provider.GetType().GetMethod(args[1]);
if (method == null)
{
    Console.Error.WriteLine(args[0] + " has no method " + args[1]);
    return 2;
}
var parameters = method.GetParameters();
var values = new object[parameters.Length];
var json = args.Skip(2).GetEnumerator();
for (var i = 0; i < parameters.Length; i++)
{
    if (!parameters[i].IsOut)
    {
        values[i] = json.MoveNext() ? json.Current : null;
    }
}

Console.WriteLine(method.Invoke(provider, values));
for (var i = 0; i < parameters.Length; i++)
{
    if (parameters[i].IsOut)
    {
        Console.WriteLine(parameters[i].Name + "=" + values[i]);
    }
}
return 0;
