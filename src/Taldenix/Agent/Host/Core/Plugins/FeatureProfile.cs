using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Identifies a profile-owned choice.
/// </summary>
public sealed record ProfileEntryKey(
    FeatureKind Kind,
    string Id);

/// <summary>
/// Hands each profile target one resolved authority choice.
/// </summary>
public sealed record ProfileEntry(
    ProfileEntryKey Key,
    bool RequestedEnabled,
    CandidateSelection Selection);

/// <summary>
/// Pins one plugin to a versioned role contract.
/// </summary>
public sealed record ProfileRoleEntry(
    string RoleId,
    string PluginId,
    CandidateSelection Provider);

/// <summary>
/// Captures one effective set of plugin choices.
/// </summary>
public sealed record FeatureProfile(
    Guid Id,
    string Name,
    long Revision,
    IReadOnlyList<ProfileEntry> Entries)
{
    /// <summary>
    /// Role authority choices.
    /// </summary>
    public IReadOnlyList<ProfileRoleEntry> Roles { get; init; } = [];

    /// <summary>
    /// Identifies a shipped profile whose entries follow manifest changes.
    /// </summary>
    public string? Shipped { get; init; }
}
