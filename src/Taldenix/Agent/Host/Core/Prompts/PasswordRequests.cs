/*
 * Turns an exec tool's password ask into a blocking PasswordPrompt scoped to the asking
 * conversation's session. It waits on the PendingPrompts queue for the user's reply and returns
 * the typed value, or null when the reply is anything other than a PasswordReply.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// The per-conversation gate between the exec tool asking for a sudo
/// password and the user's answer.
/// </summary>
public sealed class PasswordRequests
{
    private const int CommandLimit = 512;

    private readonly PendingPrompts prompts;
    /// <summary>
    /// A factory rather than an instance, so the session service is resolved on each ask instead of
    /// at construction.
    /// </summary>
    private readonly Func<ICoreSessions> sessions;

    public PasswordRequests(PendingPrompts queue, Func<ICoreSessions> sessions)
    {
        this.prompts = queue;
        this.sessions = sessions;
    }

    /// <summary>
    /// Surfaces one password request. The plaintext returned is used once
    /// for sudo and is never stored or logged.
    /// </summary>
    public async Task<string?> AskAsync(PasswordAsk ask, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ask);

        var session = await sessions().GetSessionAsync(ask.Conversation.Id, cancellationToken).ConfigureAwait(false);

        // Long commands are cut to exactly CommandLimit characters including the ellipsis: a
        // 600-character command keeps its first 511 and gains one ellipsis character.
        var command = ask.Command.Length <= CommandLimit
            ? ask.Command
            : string.Concat(ask.Command.AsSpan(0, CommandLimit - 1), "…");

        // The session lookup may return null, in which case project, session and title stay null.
        // SessionId is set only for conversations of the Session kind.
        var prompt = new PasswordPrompt(
            Title: $"Password for {Environment.UserName} on {Environment.MachineName}",
            Message: $"A command in this session asks for **{Environment.UserName}**'s login password on **{Environment.MachineName}**. Type it and press "
                + "Submit to let the command continue, or press Cancel to refuse. It is used once and not kept.",
            Asker: ask.Asker,
            Command: command,
            Challenge: ask.Challenge)
        {
            ProjectId = session?.ProjectId,
            SessionId = session?.Kind == ConversationKind.Session ? session.Id : null,
            SessionTitle = session?.Title,
            Blocking = true,
        };

        var reply = await prompts.ShowAsync("agent-ds.core", "Taldenix", prompt, cancellationToken).ConfigureAwait(false);

        return reply is PasswordReply answered ? answered.Value : null;
    }
}
