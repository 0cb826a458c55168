namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// Live semantic reveal for ordinary in-document Prompts.
/// </summary>
/// <remarks>
/// Hosts unknown to the core may report an unknown state. Ask sheets publish only
/// when reveal activity is already live; Approved and Declined always publish.
/// </remarks>
public interface IPromptsReveal
{
    /// <summary>
    /// Publishes the current reveal state.
    /// </summary>
    Task RevealAsync(CancellationToken cancellationToken = default);
}
