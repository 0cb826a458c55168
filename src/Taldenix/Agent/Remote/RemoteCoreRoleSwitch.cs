/*
 * Tracks one requested candidate switch by operation id, phase and diagnostic text.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteCoreRoleSwitch(
    Guid OperationId,
    RemoteCandidate Requested,
    string Phase,
    string Diagnostic);
