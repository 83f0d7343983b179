using System.Collections.Concurrent;
using System.Reflection;
using StardewModdingAPI;

namespace DalroVel.Modules;

/// <summary>
/// Gives a hosted module the Generic Mod Config Menu API through a proxy of the module's own API
/// interface. Calls go to the real API by method name; every manifest argument becomes the
/// module's page manifest (the parent's, with the ID "<parent ID>/<module key>" and the module key
/// as its name), so each module keeps its own page, reset and save beside the parent's.
/// </summary>
internal static class HostedModuleGmcmProxy
{
    private static readonly ConcurrentDictionary<string, IManifest> PageManifests = new(StringComparer.OrdinalIgnoreCase);

    public static object Wrap(object api, Type apiInterface, IManifest parentManifest, string moduleKey)
    {
        object proxy = DispatchProxy.Create(apiInterface, typeof(GmcmForwarder));
        var forwarder = (GmcmForwarder)proxy;
        forwarder.Api = api;
        forwarder.Page = PageManifests.GetOrAdd(parentManifest.UniqueID + "/" + moduleKey, _ => PageManifest.Create(parentManifest, moduleKey));
        return proxy;
    }
}

/// <summary>Forwards a module's GMCM calls to the real API with the module's page manifest.</summary>
internal class GmcmForwarder : DispatchProxy
{
    internal object Api = null!;
    internal IManifest Page = null!;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        object?[] forwarded = (args ?? []).Select(arg => arg is IManifest ? this.Page : arg).ToArray();
        MethodInfo method = targetMethod!.DeclaringType!.IsInstanceOfType(this.Api)
            ? targetMethod
            : this.Api.GetType().GetMethod(targetMethod.Name, targetMethod.GetParameters().Select(parameter => parameter.ParameterType).ToArray())
                ?? throw new MissingMethodException(this.Api.GetType().FullName, targetMethod.Name);
        return method.Invoke(this.Api, forwarded);
    }
}

/// <summary>The parent manifest under a module-scoped ID and name.</summary>
internal class PageManifest : DispatchProxy
{
    private IManifest Parent = null!;
    private string Key = null!;

    public static IManifest Create(IManifest parent, string key)
    {
        IManifest result = Create<IManifest, PageManifest>();
        var proxy = (PageManifest)(object)result;
        proxy.Parent = parent;
        proxy.Key = key;
        return result;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
    {
        "get_UniqueID" => this.Parent.UniqueID + "/" + this.Key,
        "get_Name" => this.Key,
        _ => targetMethod.Invoke(this.Parent, args)
    };
}
