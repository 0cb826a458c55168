using System;
using System.Text.Json;

using Taldenix.Inference.Common.LLM;

using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Represents a completed assistant-authored message.
/// </summary>
/// <param name="ThreadId">Provider conversation identifier.</param>
/// <param name="TurnId">Provider turn identifier. This is flattened to <see cref="string.Empty"/> when absent.</param>
/// <param name="ItemId">Provider item identifier.</param>
/// <param name="Text">Completed assistant message text.</param>
public sealed record LlmAgentMessageCompletedEvent(
	string ThreadId,
	string? TurnId,
	string ItemId,
	string Text)
	: LlmAgentEvent(ThreadId, TurnId)
{
	/// <summary>
	/// Gets the provider turn identifier associated with this event.
	/// </summary>
	public override string TurnId
	{
		// The getter only forwards to the base, so every event type reads the turn identifier from
		// one stored value. The positional TurnId goes straight to the LlmAgentEvent constructor
		// and does not pass through the init accessor below.
		get => base.TurnId;
		// AllowNull lets callers assign a null turn identifier through an object initializer or a
		// with expression without a nullable warning. The value still goes through
		// HostedEventFacts.Identity before it is stored, so the getter keeps its non-nullable
		// string type.
		[param: AllowNull]
		init => base.TurnId = HostedEventFacts.Identity(value);
	}
}
/// <summary>
/// Represents an LLM-selected tool request.
/// </summary>
/// <param name="ThreadId">Provider conversation identifier.</param>
/// <param name="TurnId">Provider turn identifier. This is flattened to <see cref="string.Empty"/> when absent.</param>
/// <param name="ItemId">Provider item identifier.</param>
/// <param name="Namespace">Tool namespace, or <c>null</c> for non-namespaced tools.</param>
/// <param name="Tool">Tool name selected by the provider.</param>
/// <param name="Arguments">Raw provider-authored arguments element. The call site owns the supplied JSON document.</param>
/// <param name="Success">Provider-reported tool success state when available.</param>
/// <param name="Status">Provider-reported tool status when available.</param>
/// <param name="Output">Lifecycle-neutral tool output when available.</param>
public sealed record LlmAgentToolEvent(
	string ThreadId,
	string? TurnId,
	string ItemId,
	string? Namespace,
	string Tool,
	JsonElement Arguments,
	bool? Success,
	string? Status,
	LlmToolOutput? Output)
	: LlmAgentEvent(ThreadId, TurnId)
{
	/// <summary>
	/// Gets the provider turn identifier associated with this event.
	/// </summary>
	public override string TurnId
	{
		// Same forwarding getter as on the message event. The positional value is handled by the
		// base constructor, not by this property.
		get => base.TurnId;
		// Covers with expressions such as copying a tool event with TurnId set to null. Removing
		// the override would let those copies skip the HostedEventFacts.Identity step.
		[param: AllowNull]
		init => base.TurnId = HostedEventFacts.Identity(value);
	}
}
/// <summary>
/// Represents retryable provider failover progress.
/// </summary>
/// <param name="ThreadId">Provider conversation identifier.</param>
/// <param name="TurnId">Provider turn identifier when known.</param>
/// <param name="ItemId">Provider item identifier when known.</param>
/// <param name="NextAttempt">One-based attempt number that will run after the advertised delay.</param>
public sealed record LlmAgentResponseRecoveryEvent(
	string ThreadId,
	string? TurnId,
	string? ItemId,
	int? NextAttempt)
	: LlmAgentEvent(ThreadId, TurnId)
{
	/// <summary>
	/// Gets the provider turn identifier associated with this event.
	/// </summary>
	public override string TurnId
	{
		// Forwards to the base in the same way as the other event records.
		get => base.TurnId;
		// Delay and Error are not positional, so they are set only through initializers. TurnId
		// assigned the same way still goes through HostedEventFacts.Identity.
		[param: AllowNull]
		init => base.TurnId = HostedEventFacts.Identity(value);
	}

	/// <summary>
	/// Gets the optional interval until the next attempt begins.
	/// </summary>
	public TimeSpan? Delay { get; init; }

	/// <summary>
	/// Gets the optional recoverable provider failure text.
	/// </summary>
	public string? Error { get; init; }
}
/// <summary>
/// Represents a provider-authored progress label.
/// </summary>
/// <param name="ThreadId">Provider conversation identifier.</param>
/// <param name="TurnId">Provider turn identifier. This is flattened to <see cref="string.Empty"/> when absent.</param>
/// <param name="ItemId">Provider item or correlation identifier.</param>
/// <param name="Activity">Provider activity type, such as command execution or web search.</param>
public sealed record LlmAgentActivityEvent(
	string ThreadId,
	string? TurnId,
	string ItemId,
	string Activity)
	: LlmAgentEvent(ThreadId, TurnId)
{
	/// <summary>
	/// Gets the provider turn identifier associated with this event.
	/// </summary>
	public override string TurnId
	{
		// Forwards to the stored base value, like the other events.
		get => base.TurnId;
		// Keep this accessor matching the other events so turn identifiers are handled the same
		// way across all records.
		[param: AllowNull]
		init => base.TurnId = HostedEventFacts.Identity(value);
	}
}
/// <summary>
/// Represents a diagnostic warning emitted by a provider turn.
/// </summary>
/// <param name="ThreadId">Provider conversation identifier.</param>
/// <param name="TurnId">Provider turn identifier. This is flattened to <see cref="string.Empty"/> when absent.</param>
/// <param name="Message">Provider warning text.</param>
public sealed record LlmAgentWarningEvent(
	string ThreadId,
	string? TurnId,
	string Message)
	: LlmAgentEvent(ThreadId, TurnId)
{
	/// <summary>
	/// Gets the provider turn identifier associated with this event.
	/// </summary>
	public override string TurnId
	{
		// Forwards to the stored base value.
		get => base.TurnId;
		// Applies the same HostedEventFacts.Identity step to warning copies made with a with
		// expression.
		[param: AllowNull]
		init => base.TurnId = HostedEventFacts.Identity(value);
	}
}
