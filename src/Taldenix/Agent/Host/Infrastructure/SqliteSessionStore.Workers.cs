/*
 * Stores worker sessions: it creates them under an originating session, reads, lists and deletes
 * them, moves their workspace through acquisition and cleanup, applies completions and queues
 * work-stop inputs. Most public mutations open their own context and transaction, load the row,
 * change it through SessionRowCodec, save and then commit. WorkerTransactionAsync wraps that
 * sequence for the workspace methods. A worker is tied to its origin by OriginatingSessionId,
 * which is checked against the origin and project archival state on admission and cleared before
 * the row is deleted. A completion can also post the worker's response into the origin's input
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore
    : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    /// <summary>
    /// Works inside the caller's context and transaction and neither saves nor commits. It admits
    /// the completion first, then applies the context commit, usage, worker outcome, question
    /// resolution and optional delivery to the origin, in that order, so a rejected completion
    /// changes nothing.
    /// </summary>
    private async Task ApplyWorkerCompletionAsync(
        AgentDbContext data,
        SessionRow worker,
        SessionRowCodec.PreparedWorkerCompletion prepared,
        CancellationToken cancellationToken)
    {
        var completion = prepared.Completion;
        // The queue is read only when the completion requires an idle worker. Otherwise queue is
        // null and the busy flag below is false, because both null comparisons evaluate to false.
        // With a held question, or for example with two pending items, the flag is true.
        var queue = completion.RequireIdle
            ? await ReadQueueAsync(data, worker, cancellationToken).ConfigureAwait(false)
            : null;
        // A rejected completion returns before any row is touched, so no context, usage or outcome
        // is written.
        if (!SessionRowCodec.AdmitWorkerCompletion(
                worker, prepared, queue?.QuestionHeld == true || queue?.Items.Count > 0))
        {
            return;
        }

        if (prepared.Context is not null)
        {
            // The context commit and the usage settlement are both attributed to the worker's own
            // conversation, not to the origin.
            await this.ApplyContextCommitAsync(
                    data,
                    prepared.Context,
                    new ConversationOwner(worker.Id),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (completion.Usage is { } usage)
        {
            await ApplyUsageSettlementAsync(
                    data,
                    new ConversationOwner(worker.Id),
                    usage,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The configuration is decoded from the stored column before ApplyWorkerOutcome changes
        // the row, and its delivery setting decides the routing below.
        var configuration = SessionRowCodec.Decode<SessionRowCodec.WorkerConfiguration>(
            worker.WorkerConfiguration);
        SessionRowCodec.ApplyWorkerOutcome(worker, prepared, DateTimeOffset.UtcNow);
        // Questions owned by the worker are resolved after its outcome is recorded.
        await ResolveUnavailableQuestionsAsync(
                data, new Taldenix.Agent.Sdk.ConversationOwner(worker.Id), cancellationToken)
            .ConfigureAwait(false);
        // Only OriginatingSession delivery posts the response. SingleAsync throws if the origin
        // row is gone, which fails the caller's transaction.
        if (configuration.OutcomeDelivery == WorkerOutcomeDelivery.OriginatingSession)
        {
            var originating = await data.Sessions.SingleAsync(
                    row => row.Id == worker.OriginatingSessionId, cancellationToken)
                .ConfigureAwait(false);
            // The highest-numbered turn supplies the input id. Every worker has at least turn 1,
            // because CreateWorkerAsync adds it at creation.
            var turn = worker.Turns.MaxBy(value => value.Number);
            // The response is queued on the origin as worker-originated input that carries the
            // worker id, its owning plugin and the completion diagnostic.
            AppendQueuedInput(
                data,
                originating,
                turn!.ResponseId,
                completion.Response,
                new InputOrigin(InputOriginKind.Worker, worker.Id,
                    worker.OwnerPluginId),
                completion.Diagnostic);
        }
    }

    /// <summary>
    /// Returns the worker's StoredSession as it stands after the action has been saved.
    /// </summary>
    private Task<StoredSession> WorkerTransactionAsync(
        Guid workerId,
        Func<AgentDbContext, SessionRow, Task> action,
        CancellationToken cancellationToken)
        => this.WorkerTransactionAsync(
            workerId,
            action,
            (_, worker) => Task.FromResult(SessionRowCodec.ReadSession(worker)),
            cancellationToken);

    /// <summary>
    /// Runs a fixed sequence: validate the id, open a context and transaction, load the row, run
    /// the action, save, capture the result, then commit. If anything throws before CommitAsync,
    /// the transaction is disposed uncommitted and rolled back, so the action's changes and any
    /// checks it ran leave nothing behind.
    /// </summary>
    private async Task<T> WorkerTransactionAsync<T>(
        Guid workerId,
        Func<AgentDbContext, SessionRow, Task> action,
        Func<AgentDbContext, SessionRow, Task<T>> capture,
        CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateId(workerId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The lookup does not filter by Kind, unlike ReadWorkerAsync and DeleteWorkerAsync, so any
        // session id resolves here.
        var worker = await data.Sessions.SingleOrDefaultAsync(
                row => row.Id == workerId,
                cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException("The worker does not exist.");
        await action(data, worker).ConfigureAwait(false);
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        // The result is captured after the save and before the commit, so it reflects the
        // persisted state and is returned only if the commit succeeds.
        var result = await capture(data, worker).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    // Worker admission reads an independent origin row rather than laundering
    // the worker's embedded copy. Archival of the origin therefore always wins.
    private static async Task RequireWorkerSchedulableAsync(
        AgentDbContext data,
        SessionRow worker,
        CancellationToken cancellationToken)
    {
        // SingleAsync throws when the origin row no longer exists, so a missing origin also blocks
        // scheduling.
        var origin = await data.Sessions.SingleAsync(
                row => row.Id == worker.OriginatingSessionId,
                cancellationToken)
            .ConfigureAwait(false);
        if (!await CanScheduleAsync(data, origin, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "Cannot schedule a worker for an archived conversation.");
        }
    }

    /// <summary>
    /// Admits a new worker only while its origin and project are both unarchived and, when an
    /// expected owner is given, both revisions still match. It then inserts the row, its first turn
    /// and its preview links in one transaction.
    /// </summary>
    public async Task<StoredSession> CreateWorkerAsync(
        WorkerCreation creation,
        CancellationToken cancellationToken = default)
    {
        // The configuration is captured from the request before any database work, so invalid
        // input fails without opening a context.
        var configuration = SessionRowCodec.CaptureWorkerConfiguration(creation);
        var workerId = creation.Id;
        cancellationToken.ThrowIfCancellationRequested();
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        // The origin is read untracked because only its values are copied onto the worker, while
        // the origin itself stays unchanged.
        var origin = await data.Sessions.AsNoTracking().SingleOrDefaultAsync(
                row => row.Id == creation.OriginatingSessionId,
                cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException(
            "The worker's originating session does not exist.");
        // The origin can be scheduled only if it is not archived and its project exists and is not
        // archived.
        var originSchedulable = !origin.Archived && await data.Projects.AsNoTracking().AnyAsync(
            row => row.Id == origin.ProjectId && !row.Archived,
            cancellationToken);
        // Revisions are compared only when ExpectedOwner is present, and the project revision
        // query runs only if the session revision already matches.
        if (!originSchedulable || (creation.ExpectedOwner is { } owner
                && (origin.Revision != owner.SessionRevision
                    || !await data.Projects.AsNoTracking().AnyAsync(
                        row => row.Id == origin.ProjectId
                            && row.Revision == owner.ProjectRevision,
                        cancellationToken))))
        {
            // Archival is reported first, so an archived origin throws InvalidOperationException
            // even when the revisions also differ.
            if (!originSchedulable)
            {
                throw new InvalidOperationException(
                    "Cannot create a worker for an archived conversation.");
            }
            throw new SessionStoreConcurrencyException(
                "The origin configuration changed during worker admission.");
        }

        var now = DateTimeOffset.UtcNow;
        // An explicit name is used trimmed and never falls back to the task, so a whitespace-only
        // name gives an empty title.
        var explicitName = creation.Name?.Trim();
        string? title;
        if (explicitName is not null)
        {
            title = explicitName;
        }
        else
        {
            // The fallback is the first line of the trimmed task, split at either CR or LF, so
            // "Fix build\r\nthen test" gives "Fix build".
            title = creation.Task.Trim().Split('\r', '\n')[0];
            // Titles are capped at 80 characters: a 100-character line keeps its first 77
            // characters plus "...", which makes 80.
            if (title.Length > 80)
            {
                title = title[..77] + "...";
            }
        }
        // WorkerSequence is one more than the largest value across all session rows. MaxAsync
        // yields null when no row has one, so the first worker gets 0, and a largest value of 4
        // gives 5. ListWorkersAsync sorts on this value.
        var worker = new SessionRow
        {
            Id = workerId,
            ProjectId = origin.ProjectId,
            Kind = ConversationKind.Worker,
            // A new worker waits for admission.
            Status = SessionStatus.Pending,
            Title = title,
            OriginatingSessionId = origin.Id,
            Model = creation.Model,
            Mode = creation.Policy.Mode,
            OwnerPluginId = creation.OwnerPluginId,
            WorkerConfiguration = configuration,
            WorkerSequence = (await data.Sessions.MaxAsync(
                    row => row.WorkerSequence, cancellationToken)
                .ConfigureAwait(false) ?? -1) + 1,
            Created = now,
            Updated = now,
        };
        // Turn 1 gets a fresh ResponseId and takes its creation ticks from the worker's Created
        // value, so both share one timestamp.
        var initialTurn = new WorkerTurnRow
        {
            WorkerId = worker.Id,
            ResponseId = Guid.NewGuid(),
            Number = 1,
            Prompt = creation.Task,
            Created = worker.Created.UtcTicks,
        };
        worker.Turns.Add(initialTurn);
        // Preview links are keyed by the turn's ResponseId, which is also the id that completion
        // delivery later uses from the newest turn.
        AddWorkerTurnPreviews(data, initialTurn.ResponseId, creation.AttachmentPreviewIds);
        data.Sessions.Add(worker);
        // The row, turn and preview links go out in one SaveChanges before the commit.
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The result is read from the in-memory row just saved, not re-queried.
        return SessionRowCodec.ReadSession(worker);
    }

    /// <summary>
    /// Returns null both for a missing id and for an id that belongs to a non-worker session.
    /// </summary>
    public async Task<StoredSession?> ReadWorkerAsync(
        Guid workerId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(workerId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var worker = await data.Sessions.AsNoTracking().SingleOrDefaultAsync(
                row => row.Id == workerId && row.Kind == ConversationKind.Worker,
                cancellationToken)
            .ConfigureAwait(false);
        return worker is null ? null : SessionRowCodec.ReadSession(worker);
    }

    /// <summary>
    /// The filters combine with AND. A null Statuses applies no state filter, while an empty
    /// Statuses matches no workers at all.
    /// </summary>
    public async Task<IReadOnlyList<StoredSession>> ListWorkersAsync(
        BackgroundWorkerQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        query ??= new BackgroundWorkerQuery();
        if (query.PluginId is not null)
        {
            // A PluginId that is present must not be empty or whitespace, while a null PluginId
            // means no plugin filter.
            ArgumentException.ThrowIfNullOrWhiteSpace(query.PluginId);
        }
        if (query.OriginatingSessionId is { } origin)
        {
            SessionRowCodec.ValidateId(origin);
        }
        // Statuses is materialised once, so validation and the query's Contains use the same
        // array.
        var states = query.Statuses?.ToArray();
        if (states is not null && states.Any(state => !Enum.IsDefined(state)))
        {
            throw new ArgumentException("Unknown worker state.", nameof(query));
        }
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var workers = data.Sessions.AsNoTracking().Where(
            row => row.Kind == ConversationKind.Worker);
        if (query.PluginId is { } pluginId)
        {
            workers = workers.Where(row => row.OwnerPluginId == pluginId);
        }
        if (query.OriginatingSessionId is { } originatingSessionId)
        {
            workers = workers.Where(
                row => row.OriginatingSessionId == originatingSessionId);
        }
        if (states is not null)
        {
            workers = workers.Where(row => states.Contains(row.Status));
        }
        // Newest worker first, with ties broken by id.
        var rows = await workers.OrderByDescending(row => row.WorkerSequence)
            .ThenByDescending(row => row.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The list is returned read-only in database order.
        return rows.Select(SessionRowCodec.ReadSession).ToList().AsReadOnly();
    }

    /// <summary>
    /// Loads the worker untracked, where only worker-kind rows qualify, and checks the expected
    /// revision and owner plugin against it. It then removes the worker's rows, all in one
    /// transaction.
    /// </summary>
    public async Task DeleteWorkerAsync(
        Guid workerId,
        long expectedRevision,
        string ownerPluginId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(workerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerPluginId);
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var worker = await data.Sessions.AsNoTracking().SingleOrDefaultAsync(
                row => row.Id == workerId && row.Kind == ConversationKind.Worker,
                cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException("The worker does not exist.");
        SessionRowCodec.RequireWorkerDeletion(worker, expectedRevision, ownerPluginId);
        await this.DeleteWorkerRowsAsync(
                data, [workerId], cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

  // Removes the persisted rows of every worker session that originated from one of the given sessions.
  private async Task DeleteSessionWorkersAsync(AgentDbContext data, IQueryable<Guid> sessionIds, CancellationToken cancellationToken)
  {
    // The session id query is composed into this query, so matching workers are found in one
    // database round trip. Rows without an origin are excluded explicitly.
    var workerIds = await data.Sessions
      .AsNoTracking()
      .Where(row => row.OriginatingSessionId != null && sessionIds.Contains(row.OriginatingSessionId.Value))
      .Select(row => row.Id)
      .ToArrayAsync(cancellationToken)
      .ConfigureAwait(false);
    await this.DeleteWorkerRowsAsync(data, workerIds, cancellationToken).ConfigureAwait(false);
  }

    /// <summary>
    /// Position is the zero-based index in previewIds, so the attachment order of the request is
    /// preserved. An empty list adds no links.
    /// </summary>
    private static void AddWorkerTurnPreviews(
        AgentDbContext data,
        Guid responseId,
        IReadOnlyList<Guid> previewIds)
    {
        data.WorkerTurnPreviewLinks.AddRange(previewIds.Select((previewId, position) =>
            new WorkerTurnPreviewLinkRow
            {
                ResponseId = responseId,
                Position = position,
                PreviewId = previewId,
            }));
    }

    /// <summary>
    /// An empty id array returns before any query. The bulk update and delete run directly in the
    /// database, bypass the change tracker and take part in whatever transaction the context has
    /// open.
    /// </summary>
    private async Task DeleteWorkerRowsAsync(
        AgentDbContext data,
        Guid[] workerIds,
        CancellationToken cancellationToken)
    {
        if (workerIds.Length == 0)
        {
            return;
        }
        // Rows owned by the workers are deleted before the worker sessions themselves.
        await DeleteOwnedRowsAsync(data, workerIds.AsQueryable(), cancellationToken)
            .ConfigureAwait(false);
        var originIds = await data.Sessions.AsNoTracking()
            .Where(row => workerIds.Contains(row.Id))
            .Select(row => row.OriginatingSessionId!.Value)
            .Distinct()
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // The origin link is cleared in a separate bulk update before the sessions are deleted.
        await data.Sessions.AsNoTracking().Where(row => workerIds.Contains(row.Id))
            .ExecuteUpdateAsync(
                statement => statement.SetProperty(
                    row => row.OriginatingSessionId, (Guid?)null),
                cancellationToken)
            .ConfigureAwait(false);
        await data.Sessions.Where(row => workerIds.Contains(row.Id))
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves a worker's workspace from NotStarted to Attempting. The revision check, the state
    /// check and the schedulability check all run before SaveWorkspace, so any failure leaves the
    /// stored row unchanged.
    /// </summary>
    public Task<StoredSession> BeginWorkerWorkspaceAsync(
        Guid workerId,
        long expectedRevision,
        CancellationToken cancellationToken = default)
        => this.WorkerTransactionAsync(
            workerId,
            async (data, worker) =>
            {
                // A cancel, fork, or receipt-only update performed after GetActivation
                // must not receive an old activation's acquisition or cleanup.
                SessionRowCodec.CompareWorkerVersion(worker, expectedRevision);
                var configuration = SessionRowCodec.Decode<SessionRowCodec.WorkerConfiguration>(
                    worker.WorkerConfiguration);
                // Only a worker whose acquisition is still NotStarted (as planned) can begin. After
                // the first call the state is Attempting, so a repeated begin throws.
                if (configuration.Workspace.Acquisition
                    != WorkerWorkspaceAcquisitionState.NotStarted)
                {
                    throw new InvalidOperationException(
                        "Workspace acquisition requires a starting worker with a recorded plan.");
                }
                // Schedulability is checked against the origin row as stored now, so an origin
                // archived after the worker was created blocks acquisition.
                await RequireWorkerSchedulableAsync(data, worker, cancellationToken)
                    .ConfigureAwait(false);
                SessionRowCodec.SaveWorkspace(
                    worker,
                    configuration with
                    {
                        Workspace = configuration.Workspace with
                        {
                            Acquisition = WorkerWorkspaceAcquisitionState.Attempting,
                        },
                    });
            },
            cancellationToken);

    /// <summary>
    /// The revision check and the state transition are left to ApplyWorkerAcquisition, and
    /// WorkerTransactionAsync saves the changes and returns the updated session.
    /// </summary>
    public Task<StoredSession> FinishWorkerWorkspaceAsync(
        Guid workerId,
        long expectedRevision,
        WorkerWorkspaceAcquisition acquisition,
        CancellationToken cancellationToken = default)
        => this.WorkerTransactionAsync(
            workerId,
            (_, worker) =>
            {
                SessionRowCodec.ApplyWorkerAcquisition(worker, expectedRevision, acquisition);
                return Task.CompletedTask;
            },
            cancellationToken);

    public Task<StoredSession> RecordWorkerWorkspaceCleanupAsync(
        Guid workerId,
        long expectedRevision,
        WorkerWorkspaceCleanup cleanup,
        CancellationToken cancellationToken = default)
    {
        // The cleanup is captured before the transaction opens, so a rejected argument fails
        // without touching the database.
        var owned = SessionRowCodec.CaptureWorkerCleanup(cleanup);
        return this.WorkerTransactionAsync(
            workerId,
            (_, worker) =>
            {
                SessionRowCodec.ApplyWorkerCleanup(worker, expectedRevision, owned);
                return Task.CompletedTask;
            },
            cancellationToken);
    }

    /// <summary>
    /// An empty set of captured targets returns an empty list without opening a context.
    /// </summary>
    public async Task<IReadOnlyList<StoredQueueChange<Guid>>> EnqueueWorkStopInputsAsync(
        IReadOnlyList<WorkStopTarget> targets,
        CancellationToken cancellationToken = default)
    {
        var capturedTargets = SessionRowCodec.CaptureWorkStopTargets(targets);
        if (capturedTargets.Length == 0)
        {
            return [];
        }
        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        var answer = await EnqueueWorkStopInputsCoreAsync(
                data, capturedTargets, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return answer;
    }

    /// <summary>
    /// Resolves each target's queue, appends a work-stop input with a new id and the target's run
    /// id, and saves once. It then reads every queue after the save, returning one change per
    /// target in input order.
    /// </summary>
    private static async Task<IReadOnlyList<StoredQueueChange<Guid>>> EnqueueWorkStopInputsCoreAsync(
        AgentDbContext data,
        WorkStopTarget[] capturedTargets,
        CancellationToken cancellationToken)
    {
        var queued =
            new List<(ConversationOwner Owner, IInputQueueOwner Container, Guid InputId)>();
        foreach (var target in capturedTargets)
        {
            var container = await QueueOwnerAsync(
                    data,
                    target.Owner,
                    cancellationToken)
                .ConfigureAwait(false);
            // Each target gets its own input id, so two targets on the same owner produce two
            // separate queued inputs.
            var inputId = Guid.NewGuid();
            AppendQueuedInput(
                data,
                container,
                inputId,
                target.Text,
                new InputOrigin(
                    InputOriginKind.WorkStop,
                    null,
                    null)
                {
                    TargetRunId = target.RunId,
                });
            queued.Add((target.Owner, container, inputId));
        }
        // Queues are read only after every input has been appended and saved, not between appends.
        await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
        var queues = new List<StoredQueueChange<Guid>>();
        foreach (var (owner, container, inputId) in queued)
        {
            queues.Add(new StoredQueueChange<Guid>(
                owner,
                inputId,
                await ReadQueueAsync(data, container, cancellationToken).ConfigureAwait(false)));
        }
        return queues.AsReadOnly();
    }

    /// <summary>
    /// One session's attention projection: its id, its activity sequence and whether it has an open
    /// question from a plugin that is not hidden.
    /// </summary>
    private sealed record AttentionRow(Guid Id, long Sequence, bool OpenQuestion);

    // A session's attention: its activity number, and whether a question of a plugin that is not
    // hidden is still open on it.
    private static IQueryable<AttentionRow> AttentionQuery(AgentDbContext data, IQueryable<SessionRow> sessions,
        string[] hidden) =>
        sessions.Select(row => new AttentionRow(row.Id, row.ActivitySequence,
            data.HumanQuestions.Any(question => question.SessionId == row.Id
                && question.State == HumanQuestionState.Open && !hidden.Contains(question.PluginId))));

    private sealed record PathHead(Guid Id, int Position, int Floor);
}
