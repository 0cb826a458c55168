namespace Taldenix.Inference.Connect.LLM.Providers;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Base class for events emitted by the antigravity CLI.
/// </summary>
internal abstract partial record AntigravityEvent
{
}

/// <summary>
/// Carries the new conversation's identifier.
/// </summary>
internal sealed record AntigravityInit(string ConversationId) : AntigravityEvent;

/// <summary>
/// Per-step progress event. <paramref name="State"/> is <c>"DONE"</c> when the
/// step finished successfully or <c>"ERROR"</c> on failure.
/// <paramref name="StepType"/> names the kind of step.
///
/// <para>A step may carry a <paramref name="TextDelta"/>, a
/// <paramref name="Tool"/> interaction and <paramref name="Usage"/>, or none of
/// them. Callers should check <see cref="IsDone"/> and the optional fields
/// individually.</para>
/// </summary>
internal sealed record AntigravityStep(
    string ConversationId,
    int StepIndex,
    string State,
    string StepType,
    string? TextDelta,
    AntigravityToolStep? Tool,
    AntigravityUsage? Usage) : AntigravityEvent
{
    /// <summary>Convenience: true for terminal step events on success or error.</summary>
    public bool IsDone => State is "DONE" or "ERROR";
}

/// <summary>
/// Tool interaction carried by a step event.
///
/// <para><paramref name="Parameters"/> is exposed raw as a
/// <see cref="JsonElement"/> rather than deserialised into a typed shape,
/// because the parameters differ from tool to tool.</para>
///
/// <para><paramref name="Output"/> and <paramref name="ErrorMessage"/> may be
/// absent; <paramref name="ErrorMessage"/> is populated when the tool
/// failed.</para>
/// </summary>
internal sealed record AntigravityToolStep(
    string Name,
    JsonElement Parameters,
    string? Output,
    string? ErrorMessage);

/// <summary>
/// Terminal result event. <paramref name="StructuredOutput"/>,
/// <paramref name="Usage"/> and <paramref name="Error"/> may be absent.
/// </summary>
internal sealed record AntigravityResult(
    string ConversationId,
    string Status,
    string Response,
    JsonElement? StructuredOutput,
    AntigravityUsage? Usage,
    string? Error) : AntigravityEvent;

/// <summary>
/// Per-step or terminal token usage. Each count may be absent;
/// <paramref name="Invalid"/> marks a usage report whose total should not be
/// trusted.
/// </summary>
internal sealed record AntigravityUsage(
    long? InputTokens,
    long? OutputTokens,
    long? ThinkingTokens,
    long? CacheReadTokens,
    long? TotalTokens,
    bool Invalid);

/// <summary>
/// Placeholder for event types the wrapper doesn't recognize.
/// </summary>
internal sealed record AntigravityUnrecognizedEvent() : AntigravityEvent;
