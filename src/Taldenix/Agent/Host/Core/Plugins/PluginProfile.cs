using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Persist;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Input record for CreateProfile.
/// </summary>
public sealed record ProfileCreate(
    string Name,
    IReadOnlyList<ProfileEntry> Entries);

/// <summary>
/// Input record for UpdateProfile. <c>Removals</c> identifies entries to
/// delete by full family id + kind without re-specifying their state.
/// </summary>
public sealed record ProfileUpdate(
    Guid Id,
    long ExpectedRevision)
{
    public string? Name { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an update that only renames or only removes entries can leave
    /// this out and readers still get an empty list, not null.
    /// </summary>
    public IReadOnlyList<ProfileEntry> Upserts { get; init; } = Array.Empty<ProfileEntry>();

    /// <summary>
    /// Also defaults to empty; keys name entries by family id and kind only, so no state is needed
    /// to delete one.
    /// </summary>
    public IReadOnlyList<ProfileEntryKey> Removals { get; init; } = Array.Empty<ProfileEntryKey>();
}

/// <summary>
/// Per-entry apply result. Carries the requested disposition, the outcome,
/// the family snapshot and an optional diagnostic.
/// </summary>
public sealed record ProfileEntryResult(
    ProfileEntry Requested,
    ProfileEntryOutcome Outcome,
    PluginFamilySnapshot? ActualFeature,
    string? Diagnostic);

/// <summary>
/// Cancelled is positional while RolledBack is an init flag, so both are reported separately
/// alongside the per-entry results and catalog.
/// </summary>
public sealed record ProfileApplyResult(
    Guid ProfileId,
    long ProfileRevision,
    IReadOnlyList<ProfileEntryResult> Entries,
    PluginCatalogSnapshot Catalog,
    bool Cancelled)
{
    public bool RolledBack { get; init; }

    /// <summary>
    /// Empty by default when nothing was skipped.
    /// </summary>
    public IReadOnlyList<string> SkippedRoles { get; init; } = Array.Empty<string>();
}

/// <summary>
/// File-opener shelf entry.
/// </summary>
public sealed record FileOpenerDescription(string PluginId, string DisplayName);
