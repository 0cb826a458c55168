/*
 * Reply records for input prompts, each a PromptReply case carrying what the user gave: answers, a
 * form outcome with optional values, a secret, a password or a consent choice.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public sealed record AskReply(IReadOnlyList<PromptAnswer> Answers) : PromptReply;

public sealed record FormReply(
    FormOutcome Outcome,
    IReadOnlyDictionary<string, JsonElement>? Values = null) : PromptReply;

public sealed record SecretReply(string? Value) : PromptReply;

public sealed record PasswordReply(string? Value) : PromptReply
{
    // Never show the entered value; show only whether one was entered.
    public override string ToString() => $"{nameof(PasswordReply)} {{ Entered = {Value is not null} }}";
}

public sealed record ConsentReply(ConsentChoice Choice) : PromptReply;
