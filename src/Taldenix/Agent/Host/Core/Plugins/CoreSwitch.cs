namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Ordered steps of switching from one core to another.
/// </summary>
public enum CoreSwitchStep
{
    /// <summary>
    /// Starts at 1, so a zero value is not a valid step.
    /// </summary>
    PauseNewActivity = 1,
    HaltWorkingSessions,
    ExportHandoff,
    ShutDownOldCore,
    LoadNewCore,
    ImportHandoff,
    CheckHealth,
    LiftPause,
    /// <summary>
    /// Runs last, after the pause on new activity has been lifted.
    /// </summary>
    ResumeHaltedSessions,
}

/// <summary>
/// How a core switch ended.
/// </summary>
public enum CoreSwitchOutcome
{
    /// <summary>
    /// The new core is running.
    /// </summary>
    Switched,
    /// <summary>
    /// The previous core was restored.
    /// </summary>
    RolledBack,
    /// <summary>
    /// Neither the new nor the previous core is running.
    /// </summary>
    Failed,
}
