/*
 * Immutable records hold the state of a plugin management view: which version list or log is open,
 * which removal, apply or delete awaits confirmation, and an optional profile editor draft.
 * ProfileDraft.For turns a profile into an editable draft, and ProfileEntryDraft.For does the same
 * for one entry as plain string fields. Since every property is init-only, each change means
 * building a new record, typically with a with expression.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

public sealed record PluginManagementViewState
{
    public string? OpenVersions { get; init; }
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, which would throw when enumerated.
    /// </summary>
    public ImmutableArray<CandidateKey> ExpandedVersions { get; init; }
        = ImmutableArray<CandidateKey>.Empty;
    public string? OpenLog { get; init; }
    public CandidateKey? PendingRemoval { get; init; }
    public CandidateKey? RemovalReplacement { get; init; }
    public bool RemovalUsesBundledDefault { get; init; }
    public FeatureProfile? PendingApply { get; init; }
    public FeatureProfile? PendingDelete { get; init; }
    public ProfileDraft? ProfileEditor { get; init; }
}

public sealed record ProfileDraft
{
    public FeatureProfile? Original { get; init; }
    public string Name { get; init; } = string.Empty;
    public ImmutableArray<ProfileEntry> Entries { get; init; } = ImmutableArray<ProfileEntry>.Empty;
    public bool Dirty { get; init; }
    public bool ConfirmDiscard { get; init; }
    public ProfileEntryDraft? EntryEditor { get; init; }

    /// <summary>
    /// A null profile gives a blank draft for a new profile with Original null; otherwise the
    /// entries are spread into a new immutable array.
    /// </summary>
    public static ProfileDraft For(FeatureProfile? profile)
    {
        return new ProfileDraft
        {
            Original = profile,
            Name = profile?.Name ?? string.Empty,
            Entries = profile is null ? ImmutableArray<ProfileEntry>.Empty :
                [.. profile.Entries]
        };
    }
}

public sealed record ProfileEntryDraft
{
    public ProfileEntry? Original { get; init; }
    public string Kind { get; init; } = "Plugin";
    public string Id { get; init; } = string.Empty;
    public bool Enabled { get; init; } = true;
    public string SelectionMode { get; init; } = "BundledDefault";
    public string Version { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public bool Dirty { get; init; }
    public bool ConfirmDiscard { get; init; }

    /// <summary>
    /// A null entry yields the defaults (Plugin, enabled, BundledDefault); otherwise enums become
    /// their names and a null Version or Source becomes an empty string.
    /// </summary>
    public static ProfileEntryDraft For(ProfileEntry? entry)
    {
        return entry is null ? new ProfileEntryDraft() : new ProfileEntryDraft
        {
            Original = entry,
            Kind = entry.Key.Kind.ToString(),
            Id = entry.Key.Id,
            Enabled = entry.RequestedEnabled,
            SelectionMode = entry.Selection.Mode.ToString(),
            Version = entry.Selection.Version ?? string.Empty,
            Source = entry.Selection.SourceLocation ?? string.Empty
        };
    }
}
