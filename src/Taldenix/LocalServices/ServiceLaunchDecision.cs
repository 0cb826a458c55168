namespace Taldenix.LocalServices;

/// <summary>
/// Identifies the outcome of a launch reservation attempt.
/// </summary>
public enum ServiceLaunchDecision
{
    /// <summary>
    /// The launch was reserved for the caller.
    /// </summary>
    Reserved,

    /// <summary>
    /// A service already owns the family.
    /// </summary>
    OwnerPresent,

    /// <summary>
    /// Another launch is already starting the service.
    /// </summary>
    Starting,

    /// <summary>
    /// The launch budget is exhausted.
    /// </summary>
    Exhausted,

    // The names the connector uses: it launches a reserved attempt and gives up on an exhausted budget.
    StartAttempt = Reserved,
    JoinExisting = Exhausted
}
