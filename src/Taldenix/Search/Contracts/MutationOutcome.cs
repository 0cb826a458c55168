/*
 * Holds a mutation's identifier, its state and an optional JSON result.
 */
using System.Text.Json;

namespace Taldenix.Search.Contracts;

public sealed record MutationOutcome(
    Guid MutationId,
    MutationState State,
    JsonElement? Result = null);
