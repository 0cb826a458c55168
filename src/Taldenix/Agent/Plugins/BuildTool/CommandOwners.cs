/*
 * Checks that the owner named in a command's arguments belongs to the calling session, then maps
 * that owner to a file scope. ValidateAsync accepts the owner when its id equals the session id,
 * or when it names a background worker that the session started. ScopeAsync picks a worker or
 * session file scope by the owner's session kind. Callers validate first and pass the returned
 * owner on to ScopeAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>
///     Resolves a command's owner from its verified session, or from a worker
///     that the session originated.
/// </summary>
internal static class CommandOwners
{
    public const string Unavailable = "This owner is not available to the caller.";

    public static async Task<ConversationOwner?> ValidateAsync(
        CommandInvocation request,
        IBackgroundWorkers workers,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(workers);
        Guid? sessionId = request.SessionId;
        // Without a session id no owner can be verified, so the result is null rather than an
        // exception.
        if (sessionId is not { } session) return null;
        // Arguments must be a JSON object with an owner property that BuildRunStore.ParseOwner
        // turns into a non-null owner; any other shape yields null.
        if (request.Arguments.ValueKind != JsonValueKind.Object ||
            !request.Arguments.TryGetProperty("owner", out var element) ||
            BuildRunStore.ParseOwner(JsonNode.Parse(element.GetRawText())) is not { } owner) return null;
        if (owner.Id == session) return owner;
        var worker = await workers.GetAsync(owner.Id, cancellationToken).ConfigureAwait(false);
        // A missing worker, or one started by a different session, yields null.
        return worker?.OriginatingSessionId == session ? owner : null;
    }

    public static async Task<IFileScope?> ScopeAsync(
        IFileAccess files, ISessionManager sessions, ConversationOwner owner, CancellationToken cancellationToken)
    {
        var session = await sessions.GetSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false);
        // An owner with no session has no scope; worker sessions get the worker scope and every
        // other kind gets the session scope.
        return session is null ? null
            : await (session.Kind == ConversationKind.Worker
                ? files.ForWorkerAsync(owner.Id, cancellationToken)
                : files.ForSessionAsync(owner.Id, cancellationToken)).ConfigureAwait(false);
    }
}
