namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Result for one entry when a feature profile is applied.
/// </summary>
public enum ProfileEntryOutcome
{
    /// <summary>
    /// The entry was applied.
    /// </summary>
    Applied,
    /// <summary>
    /// No change was needed.
    /// </summary>
    AlreadySatisfied,
    Missing,
    Quarantined,
    Incompatible,
    Failed,
    /// <summary>
    /// The entry was not tried.
    /// </summary>
    NotAttempted,
}
