/*
 * Checks one answer against one question. Chosen values must come from the question's choices,
 * with no duplicates, within the single or multiple limit, and text and required rules must hold.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Prompts;

internal static class PromptAnswerValidation {
    internal static bool Matches(PromptQuestion question, PromptAnswer answer) {
        // A null choice list never matches; an empty list is how an answer chooses nothing.
        if (answer.Choices is null) {
            return false;
        }
        var choices = question.Choices ?? [];
        return answer.Choices.All(choice => choices.Contains(choice, StringComparer.Ordinal))
            && answer.Choices.Distinct(StringComparer.Ordinal).Count() == answer.Choices.Count
            && (question.Multiple || answer.Choices.Count <= 1)
            && (answer.Text is null || question.FreeText || choices.Count == 0)
            && (!question.Required || answer.Choices.Count > 0 || !string.IsNullOrWhiteSpace(answer.Text));
    }
}
