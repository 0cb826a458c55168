/*
 * Keeps at most one private service binding per collectible plugin load context, and maps a view
 * type to the binding of the context that loaded its assembly. Publish registers a binding and
 * Find looks it up, both keyed weakly by the context.
 */
using System.Collections.Concurrent;
using System.Runtime.Loader;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class PluginPrivateServices
{
    // ConditionalWeakTable, not ConcurrentDictionary: a strongly held key would keep the
    // collectible context alive and prevent it from being unloaded.
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<AssemblyLoadContext, PrivateServiceBinding> bindings = new();

    internal void Publish(AssemblyLoadContext context, PrivateServiceBinding binding)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(binding);
        // The default context and any non-collectible context are rejected, so only an unloadable
        // plugin context can carry a binding.
        if (context == AssemblyLoadContext.Default || !context.IsCollectible)
        {
            throw new InvalidOperationException("Private services require the plugin's own collectible load context.");
        }
        // TryAdd fails when the context already has a binding; the first binding stays and the
        // second publish throws.
        if (!this.bindings.TryAdd(context, binding))
        {
            throw new InvalidOperationException("A load context binds one private service container.");
        }
    }

    internal PrivateServiceBinding? Find(Type viewType)
    {
        ArgumentNullException.ThrowIfNull(viewType);
        // A view type whose assembly has no load context, or whose context never published, yields
        // null so the caller can use the host.
        if (AssemblyLoadContext.GetLoadContext(viewType.Assembly) is not { } context
            || !this.bindings.TryGetValue(context, out var binding))
        {
            return null;
        }
        return binding;
    }
}
