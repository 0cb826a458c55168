/*
 * Immutable records hold what a plugin preflight check gathers: manifest, assembly identity, entry
 * type, SDK reference, referenced assemblies, startup layout and problems, plus optional contract
 * warnings and export-closure sources.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record PluginAssemblyReference(string Name, Version Version);

/// <summary>
/// Pairs an assembly file path with its package directory; ExportClosure is a list of these.
/// </summary>
public sealed record PluginAssemblyMetadataSource(string PackageDirectory, string AssemblyPath);

public sealed record PluginAssemblyMetadata(
    string Name,
    Version Version,
    string EntryType,
    Version DirectSdkReference,
    ImmutableArray<PluginAssemblyReference> References);

/// <summary>
/// ContractWarnings and ExportClosure default to uninitialized arrays; check IsDefault before
/// enumerating them.
/// </summary>
public sealed record PluginPreflightInspection(
    PluginManifest Manifest,
    PluginAssemblyMetadata Assembly,
    PluginStartupLayoutBlueprint StartupLayout,
    ImmutableArray<PluginDiscoveryProblem> Problems,
    ImmutableArray<string> ContractWarnings = default,
    ImmutableArray<PluginAssemblyMetadataSource> ExportClosure = default);
