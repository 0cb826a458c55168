namespace Taldenix.Agent.Plugin;

// One plugin version the plugins directory offers.
public sealed record CandidateKey(string PluginId, string Version, string SourceLocation);

// Which version of a plugin a slot runs: the newest capable build, exactly one version, or a
// specific directory.
public sealed record CandidateSelection(CandidateSelectionMode Mode, string? Version = null, string? SourceLocation = null);
