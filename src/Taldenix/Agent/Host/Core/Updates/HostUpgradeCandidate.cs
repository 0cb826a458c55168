namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>
/// Verified candidate artifact extracted for the next host process. The candidate
/// keeps its verified build identity and tree.
/// </summary>
public sealed record HostUpgradeCandidate(
    string CandidatePath,
    string Version,
    string Build,
    string PreviousBuild);
