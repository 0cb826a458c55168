using System.Collections.Immutable;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Context returned with a shell-selected Memory record: the operation, the generation and the
/// roles.  It holds only non-secret identifiers.
/// </summary>
public sealed record CoreHandoffContext(
    Guid OperationId,
    Guid GenerationId,
    ImmutableArray<string> Roles);
