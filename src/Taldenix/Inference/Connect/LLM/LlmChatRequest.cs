using System.Collections.Generic;
using System.Linq;

using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Runtime request passed to an <see cref="ILlmConnection"/> implementation.
/// </summary>
/// <param name="ModelId">Identifier of the selected model that should service the request.</param>
/// <param name="Messages">Ordered conversation messages to send to the hosted model.</param>
/// <param name="MaxOutputTokens">Optional limit for generated output tokens.</param>
/// <param name="TopP">Optional nucleus sampling value from <c>0.0</c> through <c>1.0</c>.</param>
internal sealed record LlmChatRequest
{
	/// <summary>
	/// Optional resource acquisition surface. Providers must acquire the resources they can fulfill and
	/// throw provider exceptions when declared requirements cannot be satisfied.
	/// </summary>
	public IInferenceResourceAccess? Resources { get; init; }

	/// <summary>
	/// Returns a fixed name instead of the synthesized record text, so logging a request never
	/// prints the conversation, instructions, resources or provider options.
	/// </summary>
	public override string ToString() => "LlmChatRequest";

	public required string ModelId { get; init; }

	public string? Instructions { get; init; }

	/// <summary>
	/// Defaults to an empty list rather than null, so providers can enumerate without a null check.
	/// </summary>
	public IReadOnlyList<LlmChatMessage> Messages { get; init; }
		= System.Array.Empty<LlmChatMessage>();

	public double? Temperature { get; init; }

	public int? MaxOutputTokens { get; init; }

	/// <summary>
	/// Null leaves the provider's own default in place; set values should stay within 0.0 through
	/// 1.0.
	/// </summary>
	public double? TopP { get; init; }

	public int? TopK { get; init; }

	public int? Seed { get; init; }

	public double? PresencePenalty { get; init; }

	public double? FrequencyPenalty { get; init; }

	public IReadOnlyList<string> StopSequences { get; init; }
		= System.Array.Empty<string>();

	public LlmReasoningLevel? ReasoningLevel { get; init; }

	public LlmServiceTier? ServiceTier { get; init; }

	public int? AgentCount { get; init; }

	public LlmStructuredOutputRequest? StructuredOutput { get; init; }

	public IReadOnlyList<LlmClientToolDefinition> Tools { get; init; }
		= System.Array.Empty<LlmClientToolDefinition>();

	public IReadOnlyList<LlmHostedTool> HostedTools { get; init; }
		= System.Array.Empty<LlmHostedTool>();

	public int? MaxHostedTurns { get; init; }

	public LlmToolChoice? ToolChoice { get; init; }

	public bool? AllowParallelToolCalls { get; init; }

	public string? ConversationKey { get; init; }

	/// <summary>
	/// The continuation scope of the agent session that sent the request; null for plain streaming.
	/// The provider service refuses a request whose scope is not the one its route expects.
	/// </summary>
	public string? AgentToolScope { get; init; }

	public LlmPromptCacheHint? PromptCache { get; init; }

	public LlmExplicitCacheReference? ExplicitCache { get; init; }

	/// <summary>
	/// Keys compare ordinally, so option names differing only in case are distinct entries; an
	/// empty dictionary means no provider-specific options.
	/// </summary>
	public IReadOnlyDictionary<string, System.Text.Json.JsonElement> ProviderOptions { get; init; }
		= new Dictionary<string, System.Text.Json.JsonElement>(System.StringComparer.Ordinal);

	/// <summary>
	/// Not nullable and not required; an object initializer that omits it leaves the type's default
	/// value.
	/// </summary>
	public LlmUnboundContinuationState UnboundContinuationState { get; init; }
}
