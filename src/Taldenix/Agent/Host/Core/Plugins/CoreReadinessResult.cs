namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A terminal core readiness decision for one generation and context revision.</summary>
internal sealed record CoreReadinessResult(Guid OperationId, Guid GenerationId, long ContextRevision,
    CoreReadinessOutcome Outcome, string? Failure = null);
