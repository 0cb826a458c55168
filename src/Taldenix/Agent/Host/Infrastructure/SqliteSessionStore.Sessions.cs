/*
 * Reads and writes sessions, projects and conversation history through an EF Core context factory,
 * opening a fresh context for each call that touches the database. Writes run inside a transaction
 * that commits only after every step succeeds, so an exception leaves nothing half written. Reads
 * use untracked queries and turn rows into records through SessionRowCodec. Session saves use the
 * stored revision as an optimistic concurrency token. Appending turns and binding fork checkpoints
 * link history nodes with input deliveries, message content rows and fork boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
   /// <summary>
   /// Restoring is the shared archive setter called with false, so its checks and persistence live
   /// in SetProjectArchivedAsync.
   /// </summary>
   public Task RestoreProjectAsync(Guid projectId,
      CancellationToken cancellationToken = default) =>
      SetProjectArchivedAsync(projectId, false, cancellationToken);

   // Deletion removes the project's conversations and their children before removing the project.
   public async Task DeleteProjectAsync(Guid projectId,
      CancellationToken cancellationToken = default)
   {
      // The empty identity is rejected before any context or transaction is opened.
      if (projectId == Guid.Empty) {
         throw new ArgumentException("An identity cannot be empty.", nameof(projectId));
      }
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      // If any delete below throws, the transaction is disposed without a commit and rolls back,
      // so no project is left with only some of its conversations removed.
      var transaction = await data.Database.BeginTransactionAsync(cancellationToken);
      await using var __ = transaction;
      // This stays an unexecuted query and is passed to each helper as a query, so it runs when
      // the helper uses it and sees the rows that exist inside the transaction at that moment.
      var sessionIds = data.Sessions.Where(row => row.ProjectId == projectId)
         .Select(row => row.Id);
      await DeleteSessionWorkersAsync(data, sessionIds, cancellationToken);
      await DeleteInputsAsync(data, sessionIds, cancellationToken);
      await DeleteOwnersAsync(data, sessionIds, cancellationToken);
      // ExecuteDeleteAsync issues a set-based delete that bypasses the change tracker; an unknown
      // project id simply deletes zero rows without an error.
      await data.Projects.Where(row => row.Id == projectId)
          .ExecuteDeleteAsync(cancellationToken);
      await transaction.CommitAsync(cancellationToken);
   }

   public async Task<StoredSession?> ReadSessionAsync(Guid sessionId,
      CancellationToken cancellationToken = default)
   {
      SessionRowCodec.ValidateId(sessionId);
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      // SingleOrDefaultAsync returns null for an unknown id but throws if more than one row
      // matches.
      var stored = await data.Sessions.AsNoTracking()
         .SingleOrDefaultAsync(row => row.Id == sessionId, cancellationToken);
      return stored is null ? null : SessionRowCodec.ReadSession(stored);
   }

   public async Task<IReadOnlyList<StoredSession>> ListAllSessionsAsync(
      CancellationToken cancellationToken = default)
   {
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      // Ordering by Id makes the result repeat across calls, but it does not reflect creation
      // order or display position.
      var rows = await data.Sessions.AsNoTracking().OrderBy(row => row.Id)
         .ToListAsync(cancellationToken);
      return rows.Select(SessionRowCodec.ReadSession).ToArray();
   }

    public async Task<IReadOnlyList<StoredConversationPeer>> ReadConversationPeersAsync(
        bool showArchived, CancellationToken cancellationToken)
    {
        await using var db = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Worker conversations are always excluded. Without showArchived, a session is hidden if
        // either it or its project is archived, and the reported flag combines both. Example: a
        // live session in an archived project is hidden by default and shown as archived when
        // showArchived is true. The final value is a correlated subquery that is true when the
        // session has sent a message that waits for a reply and whose question is still open.
        return await (from session in db.Sessions.AsNoTracking()
                      join project in db.Projects.AsNoTracking() on session.ProjectId equals project.Id
                      where session.Kind != ConversationKind.Worker &&
                            (showArchived || (!session.Archived && !project.Archived))
                      orderby project.Position, project.Id, session.Position, session.Id
                      select new StoredConversationPeer(
                          session.Id,
                          session.ProjectId,
                          session.Title,
                          session.Focus,
                          session.Archived || project.Archived,
                          session.Status == SessionStatus.Paused,
                          db.ConversationMessages.Any(row =>
                              row.SenderId == session.Id && row.WaitForReply &&
                              row.QuestionState == ConversationQuestionState.Open)))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

   // Without a kind, only ordinary sessions are listed.
   public async Task<IReadOnlyList<StoredSession>> ListSessionsAsync(Guid projectId,
      bool showArchived = false, ConversationKind? kind = null,
      CancellationToken cancellationToken = default)
   {
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var sessions = data.Sessions.AsNoTracking().Where(row => row.ProjectId == projectId);
      // A null kind never returns workers or other kinds; the caller must pass that kind
      // explicitly, for example ConversationKind.Worker, to list them.
      sessions = kind is null ? sessions.Where(row => row.Kind == ConversationKind.Session)
         : sessions.Where(row => row.Kind == kind);
      // Only the session's own flag is checked here, so sessions inside an archived project are
      // still listed.
      if (!showArchived) {
         sessions = sessions.Where(row => !row.Archived);
      }
      var rows = await sessions.OrderBy(row => row.Id).ToListAsync(cancellationToken);
      return rows.Select(SessionRowCodec.ReadSession).ToArray();
   }

   // A supplied revision is an expectation, not an authority to advance the counter.
   public async Task<StoredSession> SaveSessionAsync(StoredSession session,
      CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(session);
      ArgumentNullException.ThrowIfNull(session.Focus);
      // The limit is counted in string length, so 1000 characters pass and 1001 throw before any
      // database work.
      if (session.Focus.Length > 1000) {
         throw new ArgumentException("Session focus exceeds the responsibility paragraph limit.",
            nameof(session));
      }
      ArgumentOutOfRangeException.ThrowIfNegative(session.Revision);
      // The directory collections are turned into arrays so that serialization and comparison
      // below work on a fixed snapshot.
      session = session with {
         Grants = session.Directories.ToArray(),
         ReadDirectories = session.ReadDirectories.ToArray(),
         CreatedWorkspaces = session.CreatedWorkspaces.ToArray()
      };
      ModelSelectionRules.Validate(session.Model);
      if (session.Id == Guid.Empty || session.ProjectId == Guid.Empty) {
         throw new ArgumentException("Session and project identities cannot be empty.", nameof(session));
      }
      if (!Enum.IsDefined(session.Mode)) throw new ArgumentException("Unknown session permission mode.", nameof(session));
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var transaction = await data.Database.BeginTransactionAsync(cancellationToken);
      await using var __ = transaction;
      // This query is tracked because the row is changed and saved below; an unknown id throws
      // instead of creating a session.
      var row = await data.Sessions.FirstOrDefaultAsync(existing => existing.Id == session.Id,
         cancellationToken)
         ?? throw new KeyNotFoundException($"Session {session.Id} does not exist.");
      // The caller's revision must equal the stored one. Example: a caller read revision 4,
      // another save moved it to 5, so this save throws and nothing is written.
      if (row.Revision != session.Revision) {
         throw new SessionStoreConcurrencyException("The session metadata changed.");
      }
      // The lists are compared as serialized JSON strings, so a change in list order counts as a
      // change even when the directories are the same.
      var grants = JsonSerializer.Serialize(session.Directories);
      var readDirectories = JsonSerializer.Serialize(session.ReadDirectories);
      var createdWorkspaces = JsonSerializer.Serialize(session.CreatedWorkspaces);
      // The revision only advances when a persisted field differs. Example: a title change moves 4
      // to 5, while an identical resave stays at 4 but still writes the caller's Updated value.
      if (row.Title != session.Title || row.Model != session.Model || row.Grants != grants ||
         row.ReadGrants != readDirectories || row.Mode != session.Mode ||
         row.AllowRuntimeBackgroundWork != session.AllowRuntimeBackgroundWork ||
         row.PrimaryDirectory != session.PrimaryDirectory ||
         row.CreatedWorkspaces != createdWorkspaces ||
         row.Focus != session.Focus) {
         // checked throws OverflowException instead of wrapping the counter to a negative value.
         row.Revision = checked(row.Revision + 1);
      }
      row.Title = session.Title;
      row.Focus = session.Focus;
      row.Updated = session.Updated;
      row.Model = session.Model;
      row.Grants = grants;
      row.ReadGrants = readDirectories;
      row.CreatedWorkspaces = createdWorkspaces;
      row.Mode = session.Mode;
      row.AllowRuntimeBackgroundWork = session.AllowRuntimeBackgroundWork;
      row.PrimaryDirectory = session.PrimaryDirectory;
      await SaveMetadataChangesAsync(data, cancellationToken);
      await transaction.CommitAsync(cancellationToken);
      // The returned record carries the stored revision, which the caller must send as the
      // expectation on its next save.
      return SessionRowCodec.ReadSession(row);
   }

   // Only changed state advances revision and the ordinary activity clock.
   public async Task<StoredSession> SetSessionWorkspaceStateAsync(Guid sessionId,
      bool blocked, string workspaceError, CancellationToken cancellationToken = default)
   {
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var transaction = await data.Database.BeginTransactionAsync(cancellationToken);
      await using var __ = transaction;
      var row = await data.Sessions.FirstOrDefaultAsync(
         candidate => candidate.Id == sessionId, cancellationToken)
         ?? throw new KeyNotFoundException($"Session {sessionId} does not exist.");
      // Strings are compared by value, so null and an empty error count as different. When nothing
      // differs, nothing is written and the commit is empty.
      if (row.WorkspaceBlocked != blocked || row.WorkspaceError != workspaceError) {
         row.WorkspaceBlocked = blocked;
         row.WorkspaceError = workspaceError;
         // Unlike SaveSessionAsync, which takes the caller's Updated value, this stamps the
         // current UTC time.
         row.Updated = DateTimeOffset.UtcNow;
         row.Revision = checked(row.Revision + 1);
         await SaveMetadataChangesAsync(data, cancellationToken);
      }
      await transaction.CommitAsync(cancellationToken);
      return SessionRowCodec.ReadSession(row);
   }

   public Task ArchiveSessionAsync(Guid sessionId,
      CancellationToken cancellationToken = default) =>
      SetSessionArchivedAsync(sessionId, true, cancellationToken);

   public Task RestoreSessionAsync(Guid sessionId,
      CancellationToken cancellationToken = default) =>
      SetSessionArchivedAsync(sessionId, false, cancellationToken);

   // Unknown identities remain valid no-ops.
   public async Task DeleteSessionAsync(Guid sessionId,
      CancellationToken cancellationToken = default)
   {
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var transaction = await data.Database.BeginTransactionAsync(cancellationToken);
      await using var __ = transaction;
      // The row is read untracked only to learn its kind; every removal goes through the helpers
      // below.
      var session = await data.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == sessionId,
         cancellationToken);
      if (session is not null) {
         // Check before deleting any child.
         SessionStoreChecks.RequireSessionDeletion(session.Kind);
         // Workers belonging to this session are removed first, whatever the session's own kind
         // is.
         await DeleteSessionWorkersAsync(data, new[] { sessionId }.AsQueryable(),
            cancellationToken);
         // A worker session is removed through the worker-row path, while other kinds go through
         // input and owner deletion.
         if (session.Kind == ConversationKind.Worker) {
            await DeleteWorkerRowsAsync(data, new[] { sessionId }, cancellationToken);
         } else {
            await DeleteInputsAsync(data, new[] { sessionId }.AsQueryable(), cancellationToken);
            await DeleteOwnersAsync(data, new[] { sessionId }.AsQueryable(), cancellationToken);
         }
         // The commit only happens when the session was found; otherwise the transaction is
         // disposed with nothing written.
         await transaction.CommitAsync(cancellationToken);
      }
   }

   // Without an input id, a user row takes a fresh activity marker.
   public async Task<StoredTurn> AppendTurnAsync(ConversationOwner owner, string role,
      string text, Guid? inputId, InferencePayload? message, PeerMessageView? peer,
      string? plainText, CancellationToken cancellationToken = default)
   {
      SessionRowCodec.ValidateOwner(owner);
      ArgumentException.ThrowIfNullOrWhiteSpace(role);
      ArgumentNullException.ThrowIfNull(text);
      // The pattern binds tighter than &&, so this rejects a message only when the role is
      // assistant or tool.
      if (message is not null && role is "assistant" or "tool") {
         throw new ArgumentException("A response or tool result node holds its own content, not an input message.",
            nameof(message));
      }
      var messageText = message is null ? null : SessionRowCodec.PayloadText(message);
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var transaction = await data.Database.BeginTransactionAsync(cancellationToken);
      await using var __ = transaction;
      var principal = await OwnerRowAsync(data, owner, "The display conversation does not exist.",
         cancellationToken);
      long? activity = null;
      string? provenance = null;
      Guid? linkedInput = null;
      // A supplied input must belong to this owner. A user row reuses that input's activity
      // sequence, and any role takes the input's provenance and link.
      if (inputId is { } queuedInput) {
         var input = await data.InputDeliveries.SingleOrDefaultAsync(
            row => row.Id == queuedInput && row.OwnerId == owner.Id,
            cancellationToken)
            ?? throw new KeyNotFoundException("The input does not belong to this session.");
         if (role == "user") activity = input.ActivitySequence;
         provenance = input.Provenance;
         linkedInput = input.Id;
      } else if (role == "user") {
         // A non-user row without an input keeps a null activity sequence.
         activity = await NextActivityAsync(data, owner, cancellationToken);
      }
      var node = new HistoryNodeRow {
         Id = Guid.NewGuid(), ActivitySequence = activity, Role = role, Text = text,
         Provenance = provenance,
         Peer = peer is null ? null : JsonSerializer.Serialize(peer) };
      // The message content is stored as its own row, and the node points to it through MessageId.
      if (message is not null && messageText is not null) {
         var content = new ChatMessageRow {
            Id = Guid.NewGuid(), Message = messageText, MessageFormatKind = message.Format.Kind,
            MessageFormatVersion = message.Format.Version};
         data.ChatMessages.Add(content);
         node.MessageId = content.Id;
      }
      await AppendNodeAsync(data, principal, node, cancellationToken);
      // Attachment previews are only linked when the turn came from a queued input; otherwise the
      // turn has none.
      var previews = linkedInput is { } linked
         ? await LinkInputPreviewsAsync(data, linked, node.Id, cancellationToken)
         : Array.Empty<AttachmentPreviewDescriptor>();
      var grants = await GrantsOfAsync(data, [.. previews.Select(preview => preview.PreviewId)],
         cancellationToken);
      // One SaveChangesAsync call persists the node, the content row and the preview links
      // together before the commit.
      await data.SaveChangesAsync(cancellationToken);
      await transaction.CommitAsync(cancellationToken);
      return SessionRowCodec.ReadTurn(node) with { Previews = previews, AttachmentGrants = grants };
   }

   public async Task<Guid> BindForkCheckpointAsync(Guid sessionId, Guid sourceCheckpointId,
      InputForkCheckpoint checkpoint, CancellationToken cancellationToken = default)
   {
      // The payload is captured from the arguments before any context is opened.
      var payload = SessionRowCodec.CaptureForkCheckpoint(sessionId, sourceCheckpointId, checkpoint);
      var data = await contexts.CreateDbContextAsync(cancellationToken);
      await using var _ = data;
      var transaction = await data.Database.BeginTransactionAsync(cancellationToken);
      await using var __ = transaction;
      // SingleAsync throws for an unknown session; the kind check runs before the turn is
      // examined.
      SessionStoreChecks.RequireSessionFork((await data.Sessions.SingleAsync(row => row.Id == sessionId,
         cancellationToken)).Kind);
      var node = await data.HistoryNodes.SingleOrDefaultAsync(row => row.Id == checkpoint.TurnId,
         cancellationToken);
      // The turn must lie on the path reached from the session's current head. A turn from another
      // session or from an abandoned branch is reported as not belonging.
      if (node is null || !await OnPathAsync(data, await HeadAsync(data,
         new ConversationOwner(sessionId), cancellationToken), node, cancellationToken)) {
         throw new KeyNotFoundException("The display turn does not belong to this session.");
      }
      if (node.Role != "user") {
         throw new ArgumentException("Only a user prompt can expose this pre-input fork boundary.",
            nameof(checkpoint));
      }
      var (context, source) = await OwnedForkCheckpointAsync(data, sessionId,
         sourceCheckpointId, cancellationToken);
      // The checkpoint must end at the turn's parent, meaning the state just before this user
      // input.
      if (checkpoint.HeadNodeId != node.ParentId) {
         throw new ArgumentException("The checkpoint does not end immediately before this display turn.",
            nameof(checkpoint));
      }
      if (source.HeadNodeId is { } sourceHead) {
         var sourceNode = await data.HistoryNodes.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == sourceHead, cancellationToken);
         // The source head must lie on the path that ends at the turn's parent, which sits at the
         // turn's position minus one. A turn with no parent gives a null path head.
         if (sourceNode is null || !await OnPathAsync(data, node.ParentId is { } parent
            ? new PathHead(parent, node.Position - 1, 0) : null, sourceNode, cancellationToken)) {
            throw new ArgumentException("The source checkpoint is not on the input prefix path.",
               nameof(sourceCheckpointId));
         }
      }
      var configuration = SessionRowCodec.DetachedForkConfiguration(context);
      var configurationText = StoredExecutionConfiguration.Write(configuration);
      // A prior boundary is an exact replay of this same pre-input fork.
      if (node.BoundaryId is { } previous) {
         var boundary = await data.ForkBoundaries.AsNoTracking()
            .SingleAsync(row => row.Id == previous, cancellationToken);
         var delta = await deltas.ReadAsync(data, boundary.ContextDeltaId, cancellationToken);
         SessionRowCodec.RequireSameForkBoundary(boundary, context.Id, checkpoint.HeadNodeId,
            configurationText, delta, payload);
         await transaction.CommitAsync(cancellationToken);
         return previous;
      }
      // The new delta is written relative to the source checkpoint's delta.
      var stored = await deltas.WriteAsync(data, payload, source.ContextDeltaId, cancellationToken);
      var created = SessionRowCodec.WriteForkBoundary(stored, context.Id, configurationText,
         checkpoint.HeadNodeId);
      data.ForkBoundaries.Add(created);
      // The node was loaded tracked, so setting BoundaryId is saved together with the new boundary
      // row.
      node.BoundaryId = created.Id;
      await data.SaveChangesAsync(cancellationToken);
      await transaction.CommitAsync(cancellationToken);
      return created.Id;
   }

    private static async Task<(ExecutionContextRow Context, ContextCheckpointRow Checkpoint)>
        OwnedForkCheckpointAsync(AgentDbContext data, Guid sessionId, Guid checkpointId,
            CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateId(checkpointId);
        // Both the checkpoint and its execution context are read untracked. A missing checkpoint
        // throws KeyNotFoundException, and a missing context makes SingleAsync throw.
        var checkpoint = await data.ContextCheckpoints.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == checkpointId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The fork checkpoint does not exist.");
        var sourceContext = await data.ExecutionContexts.AsNoTracking()
            .Where(row => row.Id == checkpoint.ExecutionContextId)
            .SingleAsync(cancellationToken).ConfigureAwait(false);
        // The context that owns the checkpoint is checked against the session before the pair is
        // returned for use as a fork source.
        SessionRowCodec.RequirePortableForkOwner(sourceContext, sessionId, checkpointId);
        return (sourceContext, checkpoint);
    }
}
