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
    Exhausted
}
