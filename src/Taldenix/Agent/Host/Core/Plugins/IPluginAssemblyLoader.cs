using System.Collections.Immutable;
using System.Reflection;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Narrow seam for controlled normal loading.
/// </summary>
public interface IPluginAssemblyLoader
{
    /// <summary>
    /// Prepares a load handle for one package entry; default arrays mean no exports, parents or
    /// dependencies.
    /// </summary>
    IPluginAssembly Prepare(
        string packageDirectory,
        PluginEntryDeclaration entry,
        ImmutableArray<string> exports = default,
        ImmutableArray<Assembly> parentAssemblies = default,
        ImmutableArray<PluginDependencyDeclaration> dependencies = default);
}

/// <summary>
/// Controlled handle for taking preloaded assemblies from one private
/// context and constructing the target assembly inside that context.
/// Dependency and target assemblies are used only while this handle is
/// alive. Normal integration-only code calls <see cref="RequestUnload"/>, waits
/// for its deadline, collects, and retains a weak attestation keyed to this
/// handle. Core-feature code does not retain serving assemblies before they
/// retire through its generation owner.
/// </summary>
public interface IPluginAssembly
{
    /// <summary>
    /// Builds the plugin instance from the target assembly.
    /// </summary>
    AgentPlugin Construct();

    /// <summary>
    /// Loads one integration assembly by its path relative to the package.
    /// </summary>
    Assembly LoadIntegration(
        string packageRelativePath,
        CancellationToken cancellationToken = default);

    ImmutableArray<Assembly> Exports { get; }

    /// <summary>
    /// Requests unload; the returned weak reference shows when the context has been collected.
    /// </summary>
    WeakReference RequestUnload();

    ImmutableArray<string> SharedAssemblies { get; }
}
