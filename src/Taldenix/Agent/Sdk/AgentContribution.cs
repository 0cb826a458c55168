/*
 * Immutable records carry prompt answers, secret and consent outcomes, consent identity with a
 * revisioned state, a URL action prompt, and a command invocation and its result.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

public sealed record PromptAnswer(
    IReadOnlyList<string> Choices,
    string? Text);

/// <summary>
/// Saved defaults to false, so a result built from a status alone reports nothing saved.
/// </summary>
public sealed record SecretResult(
    PromptStatus Status,
    bool Saved = false);

public sealed record ConsentResult(
    PromptStatus Status,
    bool Granted = false);

public sealed record ConsentSubject(
    Guid ProjectId,
    string Subject,
    string Fingerprint);

public sealed record ConsentSnapshot(
    long Revision,
    ConsentState State);

public sealed record UrlActionPrompt(
    string Title,
    string Message,
    Uri DisplayedUri,
    IReadOnlyList<UrlPromptAction> Actions,
    UrlPromptState State = UrlPromptState.Pending) : Prompt(Title, Message)
{
    /// <summary>
    /// Being optional and init-only, the launch address is set apart from DisplayedUri, so what is
    /// opened may differ from what is shown.
    /// </summary>
    public Uri? LaunchUri { get; init; }
}

public sealed record CommandInvocation(
    ContributionKey Target,
    Guid? ProjectId,
    Guid? SessionId,
    JsonElement Arguments);

public sealed record CommandResult(
    bool Succeeded,
    string? Message = null,
    JsonElement? Data = null);
