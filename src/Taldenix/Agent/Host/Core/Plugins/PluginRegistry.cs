using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Plugin administration request. Names the source to remove and whether its data goes with it.
/// </summary>
public sealed record PluginSourceRemoval(string SourceLocation, bool DeleteData = false);

/// <summary>Products of an import: what was installed and every library the package carried but did not honour.</summary>
public sealed record PluginImportResult(
    CandidateKey Candidate,
    string InstalledSource,
    ImmutableArray<string> SkippedLibraries,
    ImmutableArray<PluginDiscoveryProblem> Problems);
