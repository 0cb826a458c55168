/*
 * Describes one candidate offered for a core role, flagging its origin, a failed last start and
 * fallback.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteCoreRoleCandidate(
    RemoteCandidate Candidate,
    string DisplayName,
    bool IsBundledDefault,
    bool IsUserInstalled,
    bool FailedLastStart,
    bool Fallback,
    IReadOnlyList<string> OtherRoles,
    string Description);
