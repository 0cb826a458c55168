namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Result of activating one plugin.
/// </summary>
public enum PluginActivationOutcome
{
    /// <summary>
    /// The plugin is loaded.
    /// </summary>
    Loaded,
    Skipped,
    Rejected,
    StartupFailed,
    HostFailure,
    /// <summary>
    /// The plugin is loaded, but its storage failed.
    /// </summary>
    LoadedWithStorageFailure,
    FallbackBlocked,
    /// <summary>
    /// The earlier generation did not finish retiring.
    /// </summary>
    RetirementIncomplete,
    SelfDisabled,
    Crashed,
    /// <summary>
    /// A plugin it depends on is blocked.
    /// </summary>
    DependencyBlocked,
    Failed,
}

/// <summary>
/// Why a plugin is not enabled.
/// </summary>
public enum PluginDisabledReason
{
    NoSelection,
    UserDisabled,
    Missing,
    Invalid,
    Incompatible,
    CoreOnly,
    RecoveryBlocked,
    Quarantined,
    NotLoaded,
    Failed,
    Closing,
    SelfDisabled,
    DependencyBlocked,
}

/// <summary>
/// Whether the plugin is currently in effect.
/// </summary>
public enum PluginEffectiveState
{
    Enabled,
    Disabled,
}

/// <summary>
/// Phase of a plugin generation while it is changing.
/// </summary>
public enum PluginGenerationPhase
{
    Loading,
    Stopping,
}

/// <summary>
/// Which kind of plugin code is being run.
/// </summary>
internal enum PluginInvocationKind
{
    Startup,
    Callback,
    Cleanup,
    Readiness,
    Handoff,
}

/// <summary>
/// Problems found while reading the load log.
/// </summary>
public enum PluginLoadLogProblemKind
{
    ReadFailure,
    Malformed,
    UnsupportedFormat,
}

/// <summary>
/// The load state recorded in the load log.
/// </summary>
public enum PluginLoadStatus
{
    Loading,
    Success,
    Skipped,
    Quarantined,
}

/// <summary>
/// How a panel follows navigation.
/// </summary>
public enum PluginPanelNavigation
{
    FollowSelectedContext,
    RetainInvocation,
}

/// <summary>
/// Result of checking a plugin selection; Ready is the only result that permits loading.
/// </summary>
internal enum PluginSelectionStatus
{
    NoSelection,
    Missing,
    Disabled,
    CoreOnly,
    RecoveryBlocked,
    Incompatible,
    Invalid,
    Ready,
}

/// <summary>
/// Whether a plugin may load at startup.
/// </summary>
public enum PluginStartupEligibility
{
    /// <summary>
    /// Only ReadyToLoad allows the plugin to load at startup.
    /// </summary>
    NoSelection,
    Disabled,
    Missing,
    Invalid,
    Incompatible,
    CoreOnly,
    RecoveryBlocked,
    ReadyToLoad,
}

/// <summary>
/// What one activation request did for one candidate: its outcome, a message for the user, the
/// problems that stopped it, and the plugin ids it also touched.
/// </summary>
public sealed record PluginActivationResult(
    Taldenix.Agent.Plugin.CandidateKey Candidate,
    PluginActivationOutcome Outcome,
    string Message,
    System.Collections.Immutable.ImmutableArray<PluginDiscoveryProblem> Problems = default,
    System.Collections.Immutable.ImmutableArray<string> AffectedPluginIds = default)
{
    /// <summary>The message as a diagnostic line.</summary>
    public string Diagnostic => Message;

    /// <summary>Contract mismatches the candidate loaded with.</summary>
    public System.Collections.Immutable.ImmutableArray<string> ContractWarnings { get; init; }
}
