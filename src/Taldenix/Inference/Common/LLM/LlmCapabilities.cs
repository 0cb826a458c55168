using System.Collections.Frozen;

namespace Taldenix.Inference.Common.LLM;


/// <summary>
/// Represents the capabilties of a specific model via API provider.
/// </summary>
/// <remarks>
/// <para>
/// Each property uses <see cref="InferenceSupport.Unknown"/> to indicate the model/provider
/// metadata did not specify whether a capability is supported. This allows model metadata
/// discovery to safely leave fields unknown when it is unclear.
/// </para>
/// <para>
/// Users of the library SHOULD NOT treat "Unknown" as equivalent to "Unsupported",
/// especially if a request enables a feature. This would most likely be better handled
/// as "attempt and handle failures gracefully" instead of rejecting the request.
/// </para>
/// </remarks>
public sealed record LlmCapabilities
{
	public LlmOutputLimitEnforcement OutputLimitEnforcement { get; init; }

	public InferenceSupport SupportsStreaming { get; init; }

	public InferenceSupport SupportsStreamingUsage { get; init; }

	public InferenceSupport SupportsUsageDeltas { get; init; }

	public InferenceSupport SupportsReasoningText { get; init; }

	public InferenceSupport SupportsModelListing { get; init; }

	public InferenceSupport SupportsJsonSchema { get; init; }

	public InferenceSupport SupportsJsonObject { get; init; }

	/// <summary>
	/// Defaults to a new instance so callers never see null here unless they assign it.
	/// </summary>
	public LlmPromptCacheCapabilities PromptCache { get; init; } = new();

	public InferenceSupport SupportsExplicitCache { get; init; }

	/// <summary>
	/// Unlike HostedTools, this keeps the assigned set as given rather than copying it.
	/// </summary>
	public IReadOnlySet<LlmReasoningLevel> ReasoningLevels { get; init; }
		= FrozenSet<LlmReasoningLevel>.Empty;

	/// <summary>
	/// Empty set yields Unknown; any level above zero yields Supported; a non-empty set holding
	/// only levels at or below zero yields Unsupported.
	/// </summary>
	public InferenceSupport SupportsReasoning => ReasoningLevels switch
	{
		{ Count: 0 } => InferenceSupport.Unknown,
		{ } set when set.Any(level => level > 0) => InferenceSupport.Supported,
		_ => InferenceSupport.Unsupported,
	};

	public InferenceSupport SupportsTemperature { get; init; }

	public InferenceSupport SupportsTopP { get; init; }

	public InferenceSupport SupportsTopK { get; init; }

	public InferenceSupport SupportsSeed { get; init; }

	public InferenceSupport SupportsPresencePenalty { get; init; }

	public InferenceSupport SupportsFrequencyPenalty { get; init; }

	/// <summary>
	/// Zero is the default when no limit is set.
	/// </summary>
	public int MaxStopSequences { get; init; }

	public InferenceSupport SupportsToolUse { get; init; }

	public InferenceSupport SupportsShellTools { get; init; }

	public LlmToolCapabilities Tools { get; init; } = new();

	public IReadOnlySet<LlmHostedToolKind> HostedTools
	{
		get;
		// Whatever set is assigned is copied into a frozen set, so later changes to the caller's
		// set never show through this property.
		init => field = value.ToFrozenSet();
	}
		= FrozenSet<LlmHostedToolKind>.Empty;

	public InferenceSupport SupportsPromptImages { get; init; }

	public InferenceSupport SupportsPromptDocuments { get; init; }

	public InferenceSupport SupportsFileReferences { get; init; }
}
