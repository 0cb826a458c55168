using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Changes to apply to a saved plugin profile.
/// </summary>
/// <param name="Id">The profile identifier.</param>
/// <param name="ExpectedRevision">The revision the caller read before editing the profile.</param>
/// <param name="Name">The replacement display name, or <see langword="null"/> to leave the name unchanged.</param>
/// <param name="Upserts">Plugin entries to add or replace by kind and plugin identifier.</param>
/// <param name="Removals">Plugin entries to remove by kind and plugin identifier.</param>
public sealed record PluginProfileUpdate(
    Guid Id,
    long ExpectedRevision,
    string? Name,
    IReadOnlyList<PluginProfileEntry> Upserts,
    IReadOnlyList<PluginProfileEntryKey> Removals);

/// <summary>
/// A kind and plugin identifier pair.
/// </summary>
/// <param name="Kind">The bounded entry discriminator.</param>
/// <param name="Id">The stable plugin identifier.</param>
public sealed record PluginProfileEntryKey(string Kind, string Id);
