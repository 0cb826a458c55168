/*
 * Loads a plugin package's assemblies into a collectible context and passes managed and native
 * lookups to a PluginAssemblyResolver. Load asks the resolver whether a name is shared. Shared
 * names come from the host and are recorded. All other names load from the package path the
 * resolver gives.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.Loader;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>
/// Loads an extension dependency closure while sharing host/SDK implementation and API assemblies.
/// Assemblies the resolver marks as shared come from the host; all others load into this context.
/// </summary>
public sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly PluginAssemblyResolver resolver;
    /// <summary>
    /// Keys are simple names that resolved as shared, compared case-insensitively; TryAdd ignores
    /// repeats.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> shared =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns a sorted copy, so the order does not depend on the order of loads.
    /// </summary>
    internal ImmutableArray<string> SharedAssemblies => shared.Keys
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray().ToImmutableArray();

    /// <summary>
    /// Being collectible lets this context be unloaded once nothing references its assemblies.
    /// </summary>
    public PluginLoadContext(string packageDirectory, string entryAssembly,
        IEnumerable<Assembly> additionalHostAssemblies,
        IEnumerable<Assembly>? parentAssemblies = null,
        IEnumerable<PluginDependencyDeclaration>? dependencies = null)
        : base(isCollectible: true)
    {
        resolver = new(packageDirectory, entryAssembly, additionalHostAssemblies,
            parentAssemblies, null, dependencies);
    }

    public Assembly LoadEntryAssembly()
    {
        // Checks that the entry path lies inside the package before loading it.
        resolver.RequireWithinPackage(resolver.EntryAssemblyPath);
        return LoadFromAssemblyPath(resolver.EntryAssemblyPath);
    }

    internal Assembly LoadPackageAssembly(string relativePath)
        => LoadFromAssemblyPath(resolver.PackageAssemblyPath(relativePath));

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var resolution = resolver.ResolveManaged(assemblyName);
        if (resolution.Shared && assemblyName.Name is { } simpleName)
            shared.TryAdd(simpleName, true);

        // A shared name uses the resolver's assembly if there is one, otherwise the default
        // context's copy.
        return resolution.Shared
            ? resolution.SharedAssembly ?? Default.LoadFromAssemblyName(assemblyName)
            : LoadFromAssemblyPath(resolution.Path);
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        var nativePath = resolver.ResolveNative(unmanagedDllName);
        // Returning 0 lets the runtime fall back to its default native probing.
        return nativePath is null ? 0 : LoadUnmanagedDllFromPath(nativePath);
    }
}
