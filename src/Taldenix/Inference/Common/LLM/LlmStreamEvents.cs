/*
 * Defines the immutable records streamed from a model response, each a subtype of LlmStreamEvent:
 * text, reasoning and refusal deltas, structured-output snapshots, activity notes, tool-call
 * start/argument/completion steps, usage and a final inference result.
 */
using System.Text.Json;

namespace Taldenix.Inference.Common.LLM;

public sealed record LlmTextDeltaEvent(string Delta) : LlmStreamEvent;

/// <summary>
/// A JsonElement reads from its owning JsonDocument, so a consumer that keeps Content after that
/// document is disposed needs a Clone() of it.
/// </summary>
public sealed record LlmStructuredOutputSnapshotEvent(JsonElement Content) : LlmStreamEvent;

public sealed record LlmReasoningDeltaEvent(string Delta, bool IsSummary) : LlmStreamEvent;

public sealed record LlmRefusalDeltaEvent(string Delta) : LlmStreamEvent;

public sealed record LlmActivityEvent(string Activity) : LlmStreamEvent;

public sealed record LlmToolCallStartedEvent(string ToolCallId, string Name, int Index) : LlmStreamEvent;

public sealed record LlmToolCallArgumentsDeltaEvent(string ToolCallId, string Delta) : LlmStreamEvent;

public sealed record LlmToolCallCompletedEvent(LlmToolCall ToolCall) : LlmStreamEvent;

public sealed record LlmUsageDeltaEvent(LlmUsage Cumulative) : LlmStreamEvent;

public sealed record LlmCompletionEvent(LlmInferenceResult Result) : LlmStreamEvent;
