using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Continuation token meant to be passed back whole, never read, since Payload and ScopeId belong
/// to the provider.
/// </summary>
public sealed record LlmContinuationState
{
    /// <summary>
    /// Gets the continuation-state format version.
    /// </summary>
    [JsonRequired]
    public int FormatVersion { get; init; } = 2;

    /// <summary>
    /// Gets the outer AgentSdk provider identifier.
    /// </summary>
    public required string ImplementationId { get; init; }

    /// <summary>
    /// Gets the normalized continuation-capable native model identifier.
    /// </summary>
    public required string ModelId { get; init; }

    /// <summary>
    /// Gets the provider-owned scope-derivation identifier.
    /// </summary>
    public required string ScopeId { get; init; }

    /// <summary>
    /// Gets the exact provider-owned opaque continuation payload.
    /// </summary>
    public required string Payload { get; init; }

    /// <summary>
    /// Gets the exact input-token count for the exact effective transcript represented by Payload, when supplied.
    /// </summary>
    public long? InputTokens { get; init; }

    /// <summary>
    /// Gets the exact output-token count for the exact effective transcript represented by Payload, when supplied.
    /// </summary>
    public long? OutputTokens { get; init; }

    /// <summary>
    /// Gets unknown future properties without attempting to interpret them.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }

    /// <inheritdoc />
    public override string ToString() => "LlmContinuationState { opaque }";
}
