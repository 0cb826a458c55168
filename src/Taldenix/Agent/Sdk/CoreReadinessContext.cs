using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>Settled and indivisible Core readiness dependencies for one restoration request.</summary>
public sealed record CoreReadinessContext(
    Guid OperationId,
    Guid GenerationId,
    long ContextRevision,
    ImmutableArray<string> Roles,
    Guid? SessionId = null,
    Guid? ExecutionContextId = null)
{
    /// <summary>Role-owned non-secret readiness state. Workspace remains outside this context.</summary>
    public ImmutableDictionary<string, JsonElement> RoleState { get; init; } =
        ImmutableDictionary<string, JsonElement>.Empty;
}
