/*
 * Describes one plugin candidate's install and enable state, contract warning, last attempt,
 * problems and data-removal prompt.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemotePluginCandidate(
    RemoteCandidate Candidate,
    string DisplayName,
    bool Installed,
    bool Enabled,
    bool Fallback,
    string ContractWarning,
    string LastAttempt,
    IReadOnlyList<string> Problems,
    string DataRemovalPrompt,
    string Description);
