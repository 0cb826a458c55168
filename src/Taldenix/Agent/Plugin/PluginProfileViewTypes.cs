using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// A read-only view of one profile role and the provider selection stored for it.
/// </summary>
/// <param name="RoleId">The role identifier.</param>
/// <param name="PluginId">The stable plugin identifier used when the selection is resolved.</param>
/// <param name="Provider">The stored selection for that role.</param>
public sealed record PluginProfileRoleView(string RoleId, string PluginId, CandidateSelection Provider);

/// <summary>
/// A read-only view of one saved plugin profile.
/// </summary>
/// <param name="Id">The profile identifier.</param>
/// <param name="Name">The profile display name.</param>
/// <param name="Revision">The monotonically increasing revision used for optimistic concurrency.</param>
/// <param name="Entries">The profile's plugin activation entries.</param>
/// <param name="Roles">The profile's role stages, including explicit local personalizations.</param>
/// <param name="Shipped">Identifies the shipped profile this one is, whose entries follow manifest changes; null for a profile the user made.</param>
public sealed record PluginProfileView(
    Guid Id,
    string Name,
    long Revision,
    IReadOnlyList<PluginProfileEntry> Entries,
    IReadOnlyList<PluginProfileRoleView> Roles,
    string Shipped);
