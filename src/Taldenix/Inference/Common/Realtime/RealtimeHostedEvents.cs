/*
 * Wraps the LLM layer's hosted tool call events as realtime events, with one record for each
 * stage: started, progress and completed. Each record stores its Call through
 * RealtimeData.Required, both in the primary constructor and in the init accessor, and JSON input
 * must include it. Every ToString returns a fixed string, so neither the identity nor the call
 * contents appear in it.
 */
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeHostedStartedEvent(RealtimeEventIdentity Identity, LlmHostedToolCallStartedEvent Call) : RealtimeEvent(Identity) {
	[JsonRequired]
	public LlmHostedToolCallStartedEvent Call { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Call);

	public override string ToString() => "RealtimeHostedStartedEvent { <event> }";
}

public sealed record RealtimeHostedProgressEvent(RealtimeEventIdentity Identity, LlmHostedToolCallProgressEvent Call) : RealtimeEvent(Identity) {
	[JsonRequired]
	public LlmHostedToolCallProgressEvent Call { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Call);

	public override string ToString() => "RealtimeHostedProgressEvent { <event> }";
}

public sealed record RealtimeHostedCompletedEvent(RealtimeEventIdentity Identity, LlmHostedToolCall Call) : RealtimeEvent(Identity) {
	[JsonRequired]
	public LlmHostedToolCall Call { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Call);

	public override string ToString() => "RealtimeHostedCompletedEvent { <event> }";
}
