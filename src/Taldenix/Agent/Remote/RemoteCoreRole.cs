/*
 * Immutable record of one core role's selected, default and running candidates, its offered
 * candidates and latest switch.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteCoreRole(
    string RoleId,
    bool Required,
    string Choice,
    RemoteCandidate Selected,
    RemoteCandidate BundledDefault,
    RemoteCandidate Running,
    string RunningReason,
    IReadOnlyList<RemoteCoreRoleCandidate> Candidates,
    RemoteCoreRoleSwitch LastSwitch);
