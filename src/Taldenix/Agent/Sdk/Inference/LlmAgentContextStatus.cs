using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Context-window usage reported by the runtime; every token count is null when the runtime does
/// not report it.
/// </summary>
public sealed record LlmAgentContextStatus
{
	/// <summary>Runtime model display identifier.</summary>
	public required string ModelId { get; init; }

	/// <summary>Monotonic runtime context revision.</summary>
	public long ContextRevision { get; init; }

	/// <summary>Maximum context size when known.</summary>
	public long? MaxContextTokens { get; init; }

	/// <summary>Measured context usage when known.</summary>
	public long? UsedContextTokens { get; init; }

	/// <summary>Runtime-reserved output budget when known.</summary>
	public long? ReservedOutputTokens { get; init; }

	/// <summary>Available context size after reserved output when known.</summary>
	public long? AvailableInputTokens { get; init; }

	/// <summary>Whether the runtime estimates host-controlled compaction may be useful.</summary>
	public bool? NeedsCompaction { get; init; }

	/// <summary>
	/// How the token figures were obtained; an unset value is the enum's default.
	/// </summary>
	public LlmContextMeasurementSource Source { get; init; }

	/// <summary>
	/// Properties this SDK does not map are kept here, so newer service fields survive a round
	/// trip.
	/// </summary>
	[JsonExtensionData]
	public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
