/*
 * Persists sessions, projects, lifecycles and resume lists by sending each operation as a named
 * "sessions.*" call to a backing store and mapping the returned DTOs to host types with ReadStored
 * and ReorderOf. Simple reads and writes are a single CallAsync after argument checks. Operations
 * that also touch message queues or pending questions run inside TransactAsync: the transaction
 * loads rows with ReadAsync, edits them locally, and hands the collected changes to the final call
 * through TakeChanges. Deletes go through DeleteAsync, which keeps repeating the delete call after
 * the transaction until the store reports it finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : Taldenix.Agent.Host.Core.Session.ISessionStore, Taldenix.Agent.Host.Core.Session.IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable, IDataStoreHolder, Taldenix.Agent.Host.Core.Session.ISessionHistoryClearing
{
    public async Task<IReadOnlyList<Taldenix.Agent.Host.Core.Session.StoredSession>> ListActiveSessionsAsync(CancellationToken cancellationToken = default) =>
        Array.AsReadOnly((await CallAsync<NoArguments, SessionList>("sessions.ListActiveSessions", new NoArguments(), cancellationToken).ConfigureAwait(false)).Sessions.Select(ReadStored).ToArray());

    public async Task<IReadOnlyList<Taldenix.Agent.Host.Core.Session.StoredConversationPeer>> ReadConversationPeersAsync(bool showArchived, CancellationToken cancellationToken = default) =>
        Array.AsReadOnly((await CallAsync<ReadPeersArguments, PeerList>("sessions.ReadPeers", new ReadPeersArguments(showArchived), cancellationToken).ConfigureAwait(false)).Peers.Select(peer => new Taldenix.Agent.Host.Core.Session.StoredConversationPeer(peer.Id, peer.ProjectId, peer.Title, peer.Focus, peer.Archived, peer.Status == (int)Taldenix.Agent.Sdk.SessionStatus.Paused, peer.QuestionHeld)).ToArray());

    public async Task<IReadOnlyList<Taldenix.Agent.Host.Core.Session.StoredSession>> ListSessionsAsync(Guid projectId, bool showArchived = false, ConversationKind? kind = null, CancellationToken cancellationToken = default)
    {
        // Enum.IsDefined rejects integers cast to ConversationKind that name no member. A null
        // kind is sent as null rather than as a number.
        if (kind.HasValue && !Enum.IsDefined(kind.Value)) throw new ArgumentOutOfRangeException(nameof(kind));
        return Array.AsReadOnly((await CallAsync<ListSessionsArguments, SessionList>("sessions.ListSessions", new ListSessionsArguments(projectId, showArchived, kind is null ? null : (int)kind), cancellationToken).ConfigureAwait(false)).Sessions.Select(ReadStored).ToArray());
    }

    public async Task<Taldenix.Agent.Host.Core.Session.StoredSession> SaveSessionAsync(Taldenix.Agent.Host.Core.Session.StoredSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(session.Focus);
        // The limit is inclusive, so a 1000-character focus is accepted and a 1001-character one
        // throws.
        if (session.Focus.Length > 1000) throw new ArgumentException("Session focus exceeds the responsibility paragraph limit.", nameof(session));
        ArgumentOutOfRangeException.ThrowIfNegative(session.Revision);
        // Grants is rebuilt from Directories, so any Grants value the caller set is replaced. Both
        // arrays are fresh copies taken before validation and encoding.
        session = session with { Grants = session.Directories.ToArray(), CreatedWorkspaces = session.CreatedWorkspaces.ToArray() };
        ModelSelectionRules.Validate(session.Model);
        // These checks run after model validation, so a session with an invalid model and an empty
        // id fails on the model first.
        if (session.Id == Guid.Empty || session.ProjectId == Guid.Empty) throw new ArgumentException("Session and project identities cannot be empty.", nameof(session));
        if (!Enum.IsDefined(session.Mode)) throw new ArgumentException("Unknown session permission mode.", nameof(session));
        // The result is the row the store returns after saving, not the session that was passed
        // in.
        return ReadStored(await CallAsync<SaveArguments<SessionRowDto>, StoredSessionDto>("sessions.SaveSession", new(Dto<SessionRowDto>(SessionRowCodec.WriteSession(session))), cancellationToken).ConfigureAwait(false));
    }

    public async Task<Taldenix.Agent.Host.Core.Session.StoredSession> SetSessionWorkspaceStateAsync(Guid sessionId, bool blocked, string? workspaceError, CancellationToken cancellationToken = default) =>
        ReadStored(await CallAsync<WorkspaceStateArguments, StoredSessionDto>("sessions.SetSessionWorkspaceState", new(sessionId, blocked, workspaceError), cancellationToken).ConfigureAwait(false));

    public async Task<Taldenix.Agent.Host.Core.Session.RosterReorderResult> ReorderProjectAsync(Guid projectId, int position, CancellationToken cancellationToken = default) =>
        ReorderOf(await CallAsync<ReorderArguments, ReorderResult>("sessions.ReorderProject", new(projectId, position), cancellationToken).ConfigureAwait(false));

    public async Task<Taldenix.Agent.Host.Core.Session.RosterReorderResult> ReorderSessionAsync(Guid sessionId, int position, CancellationToken cancellationToken = default) =>
        ReorderOf(await CallAsync<ReorderArguments, ReorderResult>("sessions.ReorderSession", new(sessionId, position), cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Any result that was not applied maps to NotFound, and the store's position is dropped.
    /// </summary>
    private static Taldenix.Agent.Host.Core.Session.RosterReorderResult ReorderOf(ReorderResult result) =>
        result.Applied ? new(RosterReorderStatus.Applied, result.Position) : Taldenix.Agent.Host.Core.Session.RosterReorderResult.NotFound;

    public async Task<StoredSessionLifecycle> ReadSessionLifecycleAsync(ConversationOwner owner, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        var stored = await CallAsync<OwnerArguments, LifecycleDto>("sessions.ReadSessionLifecycle", new(owner.Id), cancellationToken).ConfigureAwait(false);
        // Status and revision come from the store; only the owner is taken from the argument.
        return new(owner, (SessionStatus)stored.Status, stored.Revision) { ProjectStopOwnerId = stored.ProjectStopOwnerId };
    }

    public async Task<Taldenix.Agent.Host.Core.Session.StoredSessionLifecycle> SetSessionLifecycleAsync(Taldenix.Agent.Host.Core.Session.StoredSessionLifecycle lifecycle, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateSessionLifecycle(lifecycle);
        var stored = await CallAsync<LifecycleDto, LifecycleDto>("sessions.SetSessionLifecycle", new(lifecycle.Owner.Id, (int)lifecycle.Status, lifecycle.Revision) { ProjectStopOwnerId = lifecycle.ProjectStopOwnerId }, cancellationToken).ConfigureAwait(false);
        // The returned lifecycle reflects what the store holds after the call, with only Owner
        // copied from the request.
        return new(lifecycle.Owner, (SessionStatus)stored.Status, stored.Revision) { ProjectStopOwnerId = stored.ProjectStopOwnerId };
    }

    public async Task SaveResumeSessionsAsync(IReadOnlyList<ConversationOwner> sessions, CancellationToken cancellationToken = default)
    {
        var captured = SessionRowCodec.CaptureResumeSessions(sessions);
        // When nothing is captured, no call is made and the stored resume list stays as it was.
        if (captured.Length == 0) return;
        await CallAsync<IdsArguments, NoResult>("sessions.SaveResumeSessions", new([.. captured.Select(owner => owner.Id)]), cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ConversationOwner>> ReadResumeSessionsAsync(CancellationToken cancellationToken = default) =>
        Array.AsReadOnly((await CallAsync<NoArguments, IdList>("sessions.ReadResumeSessions", new(), cancellationToken).ConfigureAwait(false)).Ids.Select(id => new ConversationOwner(id)).ToArray());

    /// <summary>
    /// Turns the stored resume list into queued notes in one transaction. For each resume row, an
    /// available session that is Stopping or Suspended keeps its row. An available Active session
    /// gets the note appended to its queue, and its row is removed. Any other row is simply
    /// removed, whether its session is missing, unavailable or in another status.
    /// </summary>
    public Task<IReadOnlyList<StoredQueueChange<Guid>>> PrepareSessionResumptionAsync(string note, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        return TransactAsync<IReadOnlyList<StoredQueueChange<Guid>>>(async (tx, token) =>
        {
            var ids = (await tx.CallAsync<NoArguments, IdList>("sessions.ReadResumeSessions", new(), token).ConfigureAwait(false)).Ids.ToArray();
            // With an empty resume list, nothing is loaded or written and an empty result is
            // returned.
            if (ids.Length == 0) return Array.Empty<StoredQueueChange<Guid>>();
            // Loads the queue rows for the resume ids into the transaction, so tx.All, tx.Get and
            // QueueView below can see them.
            await tx.ReadAsync("queue", new QueueReadArguments(ids), token).ConfigureAwait(false);
            var prepared = new List<(ConversationOwner Owner, Guid Message)>();
            // Ordering by id fixes the processing order. ToArray snapshots the rows because
            // tx.Delete changes the set during the loop.
            foreach (var row in tx.All<SessionResumeRow>().OrderBy(row => row.Id).ToArray())
            {
                var owner = new ConversationOwner(row.Id);
                var session = tx.Get<SessionRow>(owner.Id);
                var available = session is not null && Available(tx, owner.Id);
                // The continue also skips tx.Delete, so these sessions stay on the resume list for
                // a later call.
                if (available && session!.Status is SessionStatus.Stopping or SessionStatus.Suspended) continue;
                if (available && session!.Status == SessionStatus.Active)
                {
                    var queue = QueueView.Load(tx, owner);
                    var appended = queue.Append(Guid.NewGuid(), note, new InputOrigin(InputOriginKind.Application), null);
                    // The pre-increment gives the appended message the session's new sequence
                    // value. checked throws OverflowException at int.MaxValue instead of wrapping.
                    appended.ActivitySequence = checked(++session.ActivitySequence);
                    prepared.Add((owner, appended.Id));
                }
                tx.Delete(row);
            }
            // Only owners that received a note are passed to the write. QueueOf then picks each
            // one's written queue from the result.
            var written = await tx.WriteAsync("PrepareSessionResumption", [.. prepared.Select(item => item.Owner.Id)], token).ConfigureAwait(false);
            return prepared.Select(item => new StoredQueueChange<Guid>(item.Owner, item.Message, QueueOf(written, item.Owner.Id))).ToArray();
        }, cancellationToken);
    }

    public Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(projectId);
        return TransactAsync<bool>(async (tx, token) =>
        {
            // Passing true includes archived sessions, so their questions are covered too.
            var sessions = (await tx.CallAsync<ListSessionsArguments, SessionList>("sessions.ListSessions", new ListSessionsArguments(projectId, true, null), token).ConfigureAwait(false)).Sessions.Select(session => session.Row.Id).ToArray();
            // The conversation read is skipped when the project has no sessions.
            if (sessions.Length > 0) await tx.ReadAsync("conversation", new ConversationReadArguments(null, null, sessions, null, null, null, sessions), token).ConfigureAwait(false);
            var project = tx.Get<ProjectRow>(projectId);
            // Questions are resolved only when the project exists and is not yet archived.
            // Archiving an archived project therefore sends no local changes.
            if (project is not null && !project.Archived)
            {
                var target = new HashSet<Guid>(sessions);
                foreach (var sessionId in sessions) ResolveUnavailableQuestions(tx, sessionId, target);
            }
            // Local edits ride along with the archive call. When nothing changed, null is sent and
            // the store only archives.
            await tx.CallAsync<OwnerChangeArguments, NoResult>("sessions.ArchiveProject", new OwnerChangeArguments(projectId, tx.Changed ? tx.TakeChanges() : null), token).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    public async Task RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(projectId);
        // Restoring is a single call and does nothing about questions.
        await CallAsync<OwnerChangeArguments, NoResult>("sessions.RestoreProject", new(projectId, null), cancellationToken).ConfigureAwait(false);
    }

    public Task ArchiveSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(sessionId);
        return TransactAsync<bool>(async (tx, token) =>
        {
            await tx.ReadAsync("conversation", new ConversationReadArguments(null, null, [sessionId], null, null, null, [sessionId]), token).ConfigureAwait(false);
            var session = tx.Get<SessionRow>(sessionId);
            // Questions are resolved only when the session exists and is not yet archived, with
            // the session itself as the only target.
            if (session is not null && !session.Archived) ResolveUnavailableQuestions(tx, sessionId, new HashSet<Guid> { sessionId });
            await tx.CallAsync<OwnerChangeArguments, NoResult>("sessions.ArchiveSession", new OwnerChangeArguments(sessionId, tx.Changed ? tx.TakeChanges() : null), token).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    public async Task RestoreSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(sessionId);
        await CallAsync<OwnerChangeArguments, NoResult>("sessions.RestoreSession", new(sessionId, null), cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(projectId);
        return DeleteAsync("sessions.DeleteProject", projectId, async (tx, token) =>
        {
            var sessions = (await tx.CallAsync<ListSessionsArguments, SessionList>("sessions.ListSessions", new ListSessionsArguments(projectId, true, null), token).ConfigureAwait(false)).Sessions.Select(session => session.Row.Id).ToArray();
            await ResolveDeletedQuestionsAsync(tx, sessions, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    public Task DeleteSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        DeleteAsync("sessions.DeleteSession", sessionId, async (tx, token) =>
        {
            // A missing session makes decide return false, so DeleteAsync skips the delete call
            // and nothing is removed.
            var session = await ReadSessionCoreAsync(tx, sessionId, token).ConfigureAwait(false);
            if (session is null) return false;
            // Throws for kinds that may not be deleted, and the exception leaves the transaction
            // before any delete is sent.
            SessionStoreChecks.RequireSessionDeletion(session.Kind);
            await ResolveDeletedQuestionsAsync(tx, [sessionId], token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Runs decide inside a transaction and, if it approves, issues the delete with the
    /// transaction's changes. It then repeats the plain delete call, with no changes, until
    /// DeleteProgress reports Finished. If decide returns false, incomplete is false and no further
    /// call is made.
    /// </summary>
    private async Task DeleteAsync(string operation, Guid id, Func<SessionTransaction, CancellationToken, Task<bool>> decide, CancellationToken cancellationToken)
    {
        bool incomplete = await TransactAsync<bool>(async (tx, token) =>
        {
            if (!await decide(tx, token).ConfigureAwait(false)) return false;
            return !(await tx.CallAsync<OwnerChangeArguments, DeleteProgress>(operation, new OwnerChangeArguments(id, tx.Changed ? tx.TakeChanges() : null), token).ConfigureAwait(false)).Finished;
        }, cancellationToken).ConfigureAwait(false);
        // The loop ends only when Finished is true, a call throws, or the token cancels.
        while (incomplete)
            incomplete = !(await CallAsync<OwnerChangeArguments, DeleteProgress>(operation, new OwnerChangeArguments(id, null), cancellationToken).ConfigureAwait(false)).Finished;
    }
}
