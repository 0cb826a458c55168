using System.Collections.Immutable;
using System.Reflection;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Package operations on disk: discovery, inspection, import and removal.
/// </summary>
public interface IPluginPackageRuntime
{
    /// <summary>
    /// Finds the plugin roots under an installation root.
    /// </summary>
    Task<PluginRootDiscovery> DiscoverAsync(
        string installationRoot,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the inventory of one package directory.
    /// </summary>
    Task<PluginPackageInventory> InspectAsync(
        string directory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sandboxes one final package for diagnostics, readiness, or core-admission
    /// policy without publishing, loading, executing, or copying files.
    /// </summary>
    Task<PluginPreflightInspection> InspectPreflightAsync(
        string directory,
        ImmutableArray<Assembly> parentAssemblies = default,
        ImmutableArray<PluginAssemblyMetadataSource> prospectiveParents = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports a package into the installation and extension roots; already loaded candidates are
    /// passed in as a set.
    /// </summary>
    Task<PluginImportResult> ImportAsync(
        string installationRoot,
        string extensionRoot,
        string bundledRoot,
        string extensionBundledRoot,
        IReadOnlySet<CandidateKey> loaded,
        PluginImportRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a source from the installation or bundled root.
    /// </summary>
    Task RemoveSourceAsync(
        string installationRoot,
        string bundledRoot,
        PluginSourceRemoval request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes the exact-source snapshot if it is absent, or reuses its
    /// complete public-content match. A declaration-only source rewrite is not a match.
    /// </summary>
    Task<RetainedCorePackage> RetainCorePackageAsync(
        string installationRoot,
        CandidateKey source,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Discovers the original source first, then its promoted candidates in
    /// deterministic ascending order, without changing core selection or quarantine.
    /// </summary>
    Task<ImmutableArray<PluginDiscoveredCandidate>> DiscoverHostRestorePackagesAsync(
        string applicationRoot,
        string currentBundledRoot,
        CandidateKey originalSource,
        CancellationToken cancellationToken = default);
}
