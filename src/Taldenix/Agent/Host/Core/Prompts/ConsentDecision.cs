namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// A user's standing answer to a consent question.
/// </summary>
public enum ConsentDecision
{
    /// <summary>
    /// The user approved.
    /// </summary>
    Approved,
    /// <summary>
    /// The user declined.
    /// </summary>
    Declined,
    /// <summary>
    /// No standing answer yet; the user is asked again.
    /// </summary>
    Ask,
}
