#nullable enable

using System;
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The durable record of every plugin family the host has seen, and what the host should load next.</summary>
internal sealed record SavedPluginCatalog(ImmutableArray<SavedPluginFamily> Families);

/// <summary>One plugin id and every version seen for it, bundled and user-installed.</summary>
internal sealed record SavedPluginFamily(
    string PluginId,
    CandidateSelection Selection,
    CandidateKey LastResolvedBundled,
    ImmutableArray<SavedPluginCandidate> Candidates,
    CandidateKey LastSuccessfulCandidate,
    bool SelectedByDeployment = false);

/// <summary>One loadable version of a plugin id; enabled and last-success-stamped.</summary>
/// <remarks>
/// <see cref="LastSuccessfulLoad"/> is when this version last loaded cleanly.
/// </remarks>
internal sealed record SavedPluginCandidate(
    CandidateKey Candidate,
    bool Enabled,
    bool FallbackOpt,
    DateTimeOffset? LastSuccessfulLoad,
    bool CoreEnabled = false);
