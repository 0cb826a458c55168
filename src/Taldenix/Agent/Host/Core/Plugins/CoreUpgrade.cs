/*
 * Immutable records for a core upgrade: the source candidate and its generation, a request pairing
 * role ids with candidates plus affected roles, diagnostics with a retryable flag, and each role's
 * healthy and previous candidates.
 */
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record CoreRoleCandidate(string RoleId, CandidateKey Candidate);
public sealed record CoreUpgradeSource(CandidateKey Candidate, Guid GenerationId);
public sealed record CoreUpgradeDiagnostic(string Code, string Message, bool Retryable, CandidateKey? Candidate = null);
public sealed record CoreUpgradeRequest(
    Guid RequestKey,
    CoreUpgradeSource Source,
    System.Collections.Immutable.ImmutableArray<CoreRoleCandidate> Requested,
    System.Collections.Immutable.ImmutableArray<string> AffectedRoles);
internal sealed record CoreRoleHistory(string RoleId, CandidateKey Healthy, CandidateKey Previous);
