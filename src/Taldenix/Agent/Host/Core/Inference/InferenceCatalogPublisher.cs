/*
 * Immutable records describing one published inference generation and its connection,
 * account-usage and engine rows, plus the exception raised for a payload format that cannot be
 * read.
 */
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Immutable publication vocabulary for inference generations.</summary>
public sealed record InferencePayload(InferencePayloadFormat Format, ReadOnlyMemory<byte> Content);
/// <summary>
/// Record equality compares each list through its own Equals, so separate lists with equal contents
/// need not make two publications equal.
/// </summary>
public sealed record InferencePublication(
    InferenceGenerationIdentity Generation, long Revision, string SettingsSurfaceId,
    IReadOnlyList<InferenceConnectionRow> Connections, IReadOnlyList<InferenceAccountUsageRow> AccountUsage,
    IReadOnlyList<InferenceEngineRow> Engines, string? ConnectionStoreError = null);

public sealed record InferenceConnectionRow(
    string ConnectionId, string ProviderId, string DisplayName, InferenceConnectionState State, string? Diagnostic)
{
    /// <summary>
    /// Sits outside the positional parameters, so it is set only through an object initializer and
    /// stays null otherwise.
    /// </summary>
    public int? MaximumConcurrentWorkers { get; init; }
}

public sealed record InferenceAccountUsageRow(
    string ConnectionId, string DisplayName, string ConfigurationVersion, long Generation,
    Taldenix.Agent.Sdk.AccountUsageState State, LlmAccountUsageSnapshot Snapshot, DateTimeOffset? LastAttempt, string? Diagnostic);

/// <summary>
/// The format goes into both the message and the Format property.
/// </summary>
public sealed class InferencePayloadFormatException(InferencePayloadFormat format)
    : NotSupportedException($"The inference payload format {format} cannot be read here.")
{
    public InferencePayloadFormat Format { get; } = format;
}
