/*
 * Immutable view of one question: its identifiers, JSON payload, optional related question, state,
 * answer and creation and closing times.
 */
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

public sealed record HumanQuestionSnapshot(
    Guid Id,
    Guid SessionId,
    Guid RunId,
    string InvocationId,
    string PluginId,
    JsonElement Payload,
    Guid? RelatedQuestionId,
    HumanQuestionState State,
    JsonElement? Answer,
    string? AnswerDisplay,
    DateTimeOffset Created,
    DateTimeOffset? Closed);
