/*
 * Answers remote requests about a session's directory access and its git workspace. A caller
 * checks Handles for the message type, then HandleAsync reads the typed payload, calls the session
 * manager and sends one reply to the sender, tagged with the request's Id. Saving access is
 * guarded by the session revision the client last read. Bad input, stale revisions and missing or
 * archived sessions are thrown as exceptions rather than sent as replies.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteAccess
{
    /// <summary>
    /// Ordinal comparison, so a type must match exactly in case. Every entry here needs a matching
    /// case in HandleAsync, or Handles accepts a type that then reaches the default case and
    /// throws.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "session.access.read",
        "session.access.save",
        "session.workspace.read",
        "session.workspace.create",
        "session.workspace.select",
    };

    private readonly ISessionManager sessions; private readonly RemoteLink link;

    /// <summary>
    /// Thrown when a save carries an older revision than the stored session, telling the client to
    /// read again before retrying.
    /// </summary>
    internal const string ChangedRefusal = "The session changed. Read it again.";

    public RemoteAccess(ISessionManager sessions, RemoteLink link) { this.sessions = sessions; this.link = link; }

    public static bool Handles(string type) => Types.Contains(type);

    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "session.access.read": { SessionSnapshot session = await ReadAsync(message.Read<RemoteSessionRef>().SessionId, cancellationToken).ConfigureAwait(false); await ReplyAsync(from, message, "session.access", await AccessAsync(session, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false); break; }
            case "session.access.save":
                {
                    RemoteSessionAccessSave save = message.Read<RemoteSessionAccessSave>();
                    SessionSnapshot current = await ReadAsync(save.SessionId, cancellationToken).ConfigureAwait(false);
                    // Example: the client read revision 4, another save moved the session to 5, so
                    // this save with 4 is refused before anything is written.
                    if (current.Revision != save.Revision) throw new ArgumentException(ChangedRefusal);
                    // The requested policy mode is kept as it is, while the granted list is
                    // replaced outright, so a null Granted becomes an empty list. A blank Primary
                    // is sent as null, and Read is passed through unchanged.
                    SessionUpdateResult updated = await sessions.UpdateSessionAsync(new SessionUpdate(current.Id, current.Revision)
                    {
                        Policy = new SessionPolicyEdit(
                            current.RequestedPolicy.Mode,
                            [.. (save.Granted ?? [])])
                        {
                            PrimaryDirectory = string.IsNullOrWhiteSpace(save.Primary) ? null : save.Primary,
                            ReadDirectories = save.Read,
                        },
                    }, cancellationToken).ConfigureAwait(false);
                    // The reply is built from the updated snapshot, so the client gets the new
                    // revision to use for its next save.
                    await ReplyAsync(from, message, "session.access", await AccessAsync(updated.Snapshot, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "session.workspace.read":
                {
                    // The session id is wrapped as a conversation owner, and the workspace is read
                    // straight from the session manager without going through ReadAsync.
                    OwnerWorkspaceSnapshot workspace = await sessions.ReadWorkspaceAsync(
                        new ConversationOwner(message.Read<RemoteSessionRef>().SessionId),
                        cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "session.workspace", new RemoteSessionWorkspace(
                        workspace.WorkingDirectory,
                        workspace.MappingComplete,
                        [.. workspace.Repositories.Select(repository => new RemoteMappedRepository(
                            repository.Name,
                            repository.WorktreePath,
                            repository.CommonDirectory,
                            repository.ConfiguredBase))]), cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "session.workspace.create":
                {
                    RemoteWorkspaceCreate create = message.Read<RemoteWorkspaceCreate>();
                    if (string.IsNullOrWhiteSpace(create.Branch)) throw new ArgumentException("A workspace needs a branch.");
                    // A blank source ref becomes null, and any other value is trimmed.
                    string? reference = string.IsNullOrWhiteSpace(create.SourceRef) ? null : create.SourceRef.Trim();
                    // With no repository named, the whole session workspace is started on the
                    // branch. Otherwise a worktree is started in that one repository. In both
                    // cases the branch is trimmed.
                    SessionWorkspaceOutcome outcome = string.IsNullOrWhiteSpace(create.Repository)
                        ? await sessions.StartSessionWorkspaceAsync(create.SessionId, create.Branch.Trim(), reference, cancellationToken).ConfigureAwait(false)
                        : await sessions.StartSessionWorktreeAsync(create.SessionId, create.Branch.Trim(), create.Repository.Trim(), reference, cancellationToken).ConfigureAwait(false);
                    await OutcomeAsync(from, message, outcome, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "session.workspace.select":
                {
                    RemoteWorkspaceSelect select = message.Read<RemoteWorkspaceSelect>();
                    if (string.IsNullOrWhiteSpace(select.Path)) throw new ArgumentException("Name the worktree's folder.");
                    await OutcomeAsync(from, message, await sessions.SelectSessionWorktreeAsync(
                        select.SessionId, select.Path.Trim(), cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                    break;
                }
            default:
                // Reached only by types that are not in the switch, such as a message that was
                // never checked with Handles.
                throw new ArgumentException($"The request type {message.Type} is not a session access request.");
        }
    }

    /// <summary>
    /// Returns the project's directories as hosts, working directory first. For example, a working
    /// directory /a with granted [/b] gives [/a, /b]. If the project is not found, both hosts and
    /// InheritedRead are empty.
    /// </summary>
    private async Task<RemoteSessionAccess> AccessAsync(SessionSnapshot session, CancellationToken cancellationToken)
    {
        ProjectSnapshot? account = await sessions.GetProjectAsync(session.ProjectId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<string> hosts = account is null
            ? []
            : new[] { account.WorkingDirectory }.Concat(account.GrantedDirectories).ToArray();
        return new RemoteSessionAccess(
            session.Revision,
            hosts,
            session.GrantedDirectories,
            session.PrimaryDirectory,
            session.WorkspacePending)
        {
            // What the session reads beyond what it writes, and what the account
            // already lets every session read.
            Read = session.ReadDirectories,
            InheritedRead = account?.ReadDirectories ?? [],
        };
    }

    /// <summary>
    /// Copies the outcome into the reply body, with Failure turned into text and a null Failure
    /// left as null.
    /// </summary>
    private Task OutcomeAsync(string to, RemoteMessage request, SessionWorkspaceOutcome outcome, CancellationToken cancellationToken) =>
        ReplyAsync(to, request, "session.workspace.outcome", new RemoteWorkspaceOutcome(
            outcome.Workspace,
            outcome.Worktrees,
            outcome.Branch,
            outcome.Moves,
            outcome.Error,
            outcome.Failure?.ToString()), cancellationToken);

    /// <summary>
    /// A missing session and an archived one both produce the same not-found exception.
    /// </summary>
    private async Task<SessionSnapshot> ReadAsync(Guid sessionId, CancellationToken cancellationToken) =>
        await sessions.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false) is { Archived: false } session
            ? session
            : throw new KeyNotFoundException("That Harness has no such session.");

    /// <summary>
    /// Passing request.Id lets the sender match this reply to its request.
    /// </summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken) =>
        link.SendAsync(to, type, body, request.Id, cancellationToken);
}
