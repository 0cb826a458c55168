/*
 * Immutable parameter records for the agent protocol, one per request shape. Each property has an
 * explicit camelCase JSON name, so System.Text.Json reads and writes these keys whatever naming
 * policy the serializer options set.
 */
using Taldenix.Agent.Sdk;
using System;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// The property: target places JsonPropertyName on the generated property rather than on the
/// constructor parameter. The serializer reads the attribute from the property, so without that
/// target the key name would not apply.
/// </summary>
public sealed record PromptParams([property: JsonPropertyName("sessionId")] Guid SessionId, [property: JsonPropertyName("promptId")] Guid PromptId);

public sealed record ReconcilePromptParams(
    [property: JsonPropertyName("sessionId")] Guid SessionId,
    [property: JsonPropertyName("promptId")] Guid PromptId,
    [property: JsonPropertyName("resolution")] PromptResolution Resolution);

public sealed record ForkParams(
    [property: JsonPropertyName("sessionId")] Guid SessionId,
    [property: JsonPropertyName("point")] ForkPoint Point,
    [property: JsonPropertyName("title")] string? Title);
public sealed record ReadTranscriptParams([property: JsonPropertyName("owner")] ConversationOwner Owner, [property: JsonPropertyName("page")] TranscriptPage Page);
public sealed record SendMessageParams(
    [property: JsonPropertyName("source")] ConversationCommandSource Source,
    [property: JsonPropertyName("request")] ConversationMessageRequest Request);

public sealed record CancelQuestionParams(
    [property: JsonPropertyName("source")] ConversationCommandSource Source,
    [property: JsonPropertyName("questionId")] Guid QuestionId,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision);

public sealed record ConversationSourceParams([property: JsonPropertyName("source")] ConversationCommandSource Source);

public sealed record ReadPeersParams(
    [property: JsonPropertyName("source")] ConversationCommandSource Source,
    [property: JsonPropertyName("showAll")] bool ShowAll);

/// <summary>
/// Focus, like Title in ForkParams, is a nullable reference, so null is an accepted value here.
/// </summary>
public sealed record SetFocusParams(
    [property: JsonPropertyName("source")] ConversationCommandSource Source,
    [property: JsonPropertyName("focus")] string? Focus);
