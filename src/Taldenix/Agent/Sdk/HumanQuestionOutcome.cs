/*
 * Record pairing a question state with an optional JSON answer and two optional texts.
 */
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

public sealed record HumanQuestionOutcome(
    HumanQuestionState State,
    JsonElement? Answer = null,
    string? ModelText = null,
    string? AnswerDisplay = null);
