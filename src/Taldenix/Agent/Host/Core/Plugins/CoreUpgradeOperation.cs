using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One upgrade operation: the request, its phase, the roles it affects, the
/// effective role candidates and its diagnostic.
/// </summary>
public sealed record CoreUpgradeOperation(
    Guid OperationId,
    Guid RunId,
    CoreUpgradeRequest Request,
    CoreUpgradePhase Phase,
    ImmutableArray<string> AffectedRoles,
    ImmutableArray<CoreRoleCandidate> Effective,
    CoreUpgradeDiagnostic Diagnostic);

/// <summary>The immutable upgrade snapshot of role histories and operations.</summary>
internal sealed record CoreUpgradeSnapshot(
    ImmutableArray<CoreRoleHistory> Roles,
    ImmutableArray<CoreUpgradeOperation> Operations);
