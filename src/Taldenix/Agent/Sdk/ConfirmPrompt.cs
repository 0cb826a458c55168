using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

/// <summary>A binary yes / no gate — e.g. `git push?`, `apply this edit?`.</summary>
public sealed record ConfirmPrompt(string Title, string Message) : Prompt(Title, Message)
{
    /// <summary>
    /// Init-only and not set by the constructor, so it stays null unless given in an object
    /// initializer.
    /// </summary>
    public string ConfirmLabel { get; init; }
    /// <summary>
    /// Like ConfirmLabel, this is null unless set in an initializer.
    /// </summary>
    public string DenyLabel { get; init; }
}

/// <summary>
/// One or more structured questions that return one or more labelled answers.
/// </summary>
public sealed record AskPrompt(
    string Title,
    string Message,
    IReadOnlyList<PromptQuestion> Questions)
    : Prompt(Title, Message);

/// <summary>
/// A single structured question inside an <see cref="AskPrompt"/>.
/// Exactly one of the following is typical:
/// <list type="bullet">
///   <item><description>single choice from <see cref="Choices"/></description></item>
///   <item><description>multiple choices from <see cref="Choices"/></description></item>
///   <item><description>free text via <see cref="FreeText"/></description></item>
/// </list>
/// </summary>
public sealed record PromptQuestion(
    string Text,
    IReadOnlyList<string>? Choices = null,
    bool Multiple = false,
    bool FreeText = false)
{
    /// <summary>
    /// Defaults to false, so a question is optional unless the caller sets this in an initializer.
    /// </summary>
    public bool Required { get; init; }
    /// <summary>
    /// Null when no recommendation is given; values are meant to come from Choices.
    /// </summary>
    public IReadOnlyList<string>? Recommended { get; init; }
}

/// <summary>Result of answering an <see cref="AskPrompt"/>.</summary>
public sealed record AskResult(
    PromptStatus Status,
    IReadOnlyList<PromptAnswer> Answers);

/// <summary>Request a secret value.</summary>
public sealed record SecretPrompt(
    string Title,
    string Message,
    string Key) : Prompt(Title, Message);

/// <summary>Request a password from the user.</summary>
public sealed record PasswordPrompt(
    string Title,
    string Message,
    string Asker,
    string Command,
    string Challenge) : Prompt(Title, Message);

/// <summary>Request consent for an operation (e.g. web fetch, shell command).</summary>
public sealed record ConsentPrompt(
    string Title,
    string Message,
    string Subject,
    string Fingerprint) : Prompt(Title, Message)
{
    /// <summary>
    /// Settable only through an object initializer; when not set it stays false, so a consent
    /// request does not reconsider unless the caller opts in explicitly.
    /// </summary>
    public bool Reconsider { get; init; }
}

/// <summary>Result of a binary confirm.</summary>
public sealed record ConfirmResult(
    PromptStatus Status,
    bool Confirmed = false);
