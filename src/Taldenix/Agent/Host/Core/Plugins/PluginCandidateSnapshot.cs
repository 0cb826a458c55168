using System.Collections.Immutable;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One installed or discovered plugin candidate, with its current persisted state and
/// backend activation evidence. Records discovery evidence separately from persisted
/// startup state and exposes that split directly to callers rather than collapsing it.
/// </summary>
public sealed record PluginCandidateSnapshot(
    CandidateKey Candidate,
    string DisplayName,
    bool Installed,
    string ContractWarning,
    bool Enabled,
    bool FallbackOpt,
    DateTimeOffset? LastSuccessfulLoad,
    PluginLoadRecord LastLoad,
    PluginActivationResult LastAttempt,
    ImmutableArray<PluginDiscoveryProblem> Problems)
{
    /// <summary>
    /// True when the installed plugin exposes the current network-byte-bearing encryption
    /// subscriber required while Privacy Mode is active.
    /// </summary>
    public bool EncryptionSubscriber { get; init; }

    /// <summary>
    /// User-facing destructive data-removal prompt supplied by a removable plugin.
    /// Native reset/uninstall is the authority; the plugin owns only this prompt.
    /// </summary>
    public string DataRemovalPrompt { get; init; }

    /// <summary>
    /// Grid description supplied by the installed plugin from its own settings contribution.
    /// Host-standard settings (no installed plugin) leave this unset and the label unused.
    /// </summary>
    public string Description { get; init; }

    /// <summary>
    /// The source tool declarations this plugin's installed code actually contributes, through
    /// the same catalog the agent runs, so the reference can never drift from the running catalog.
    /// This is reference data for the Tools section — it has no effect on the prompt or executor.
    /// Empty for host-standard settings and state-only plugins.
    /// </summary>
    public PluginToolDeclarations ToolDeclarations { get; init; } = PluginToolDeclarations.None;
}
