using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The decided changes a write carries (moved here from TranscriptStore.cs, the account check and
/// grant reconciliation from TranscriptStore.PreviewsAndSessions.cs, the commit handler from TranscriptStore.ExecutionContexts.cs, the
/// queued input from TranscriptStore.SessionsAndProjects.cs, the recorded model response from TranscriptStore.ToolRecording.cs, the
/// worker creation from TranscriptStore.SessionDeletion.cs, the context list from TranscriptStore.PreviewsAndSessions.cs),
/// and the turn window, preview and grant helpers that the pieces in the build call.
/// </summary>
internal sealed partial class TranscriptStore
{
    private static async Task<(DeltaIdDto[] Deltas, ContextStateDto[] Contexts)> ApplyChangesAsync(Call call, SessionChanges changes)
    {
        // Maps the placeholder ids chosen by the caller to the real ids that get written. A later
        // planned context may name an earlier placeholder as its parent, so the contexts must be
        // processed in list order.
        var deltas = new Dictionary<Guid, Guid>();
        foreach (var planned in changes.Contexts)
        {
            // If the parent is not a placeholder from this batch, it is used as given and must
            // already exist.
            Guid? parent = planned.ParentDeltaId is { } placeholder && deltas.TryGetValue(placeholder, out var id)
                ? id : planned.ParentDeltaId;
            deltas[planned.Placeholder] = await call.Store.StoreDeltaAsync(call, planned.Split, parent).ConfigureAwait(false);
        }
        var contexts = new List<ContextStateDto>(changes.Commits.Count);
        foreach (var commit in changes.Commits)
        {
            contexts.Add(await CommitContextAsync(call, commit).ConfigureAwait(false));
        }
        // Collects the owners whose summary row comes in this same batch, so that a zero summary
        // is not added for them a second time.
        var summarized = changes.Rows.Where(e => e.Row is UsageSummaryRowDto).Select(e => ((UsageSummaryRowDto)e.Row).OwnerId).ToHashSet();
        // Rows the commits, or earlier operations of a held transaction, left tracked are saved and
        // let go first, so the changes below do not clash with them either.
        await call.SaveAsync().ConfigureAwait(false);
        call.Data.ChangeTracker.Clear();
        foreach (var change in changes.Rows)
        {
            var row = Substitute(change.Row, deltas);
            // The account key always comes from the call and never from the caller's row. This
            // keeps a write from moving a container into another account.
            row = row is SessionRowDto session ? session with { AccountKey = call.Account }
                : row is ProjectRowDto project ? project with { AccountKey = call.Account } : row;
            // A create has no existing row to check. Updates and deletes must target a row in the
            // caller's account, and any other row is reported as missing.
            if ((row is SessionRowDto or ProjectRowDto) && change.Kind != RowChangeKind.Insert
                && !await RowOwnerAuthorisedAsync(call, row).ConfigureAwait(false))
                throw Fail.NotFound("The conversation does not exist.");
            var entity = RowMap.Entity(row);
            switch (change.Kind)
            {
                case RowChangeKind.Insert:
                    call.Data.Add(entity);
                    // A container is eligible for the usage screen the instant it exists, before any
                    // buildup lands against it; without its own summary it would never appear in the listing.
                    if (row is SessionRowDto created && !summarized.Contains(created.Id))
                    {
                        call.Data.Add(ZeroSummary((SessionRow)entity));
                    }
                    break;
                case RowChangeKind.Update:
                    call.Data.Update(entity);
                    // A session's head moves only with the history appended to it, each append
                    // committing on its own; the row here was read earlier, and its head would set
                    // back a turn appended since (the next turn would then stand beside it).
                    if (entity is SessionRow) call.Data.Entry(entity).Property(nameof(SessionRow.HeadNodeId)).IsModified = false;
                    break;
                case RowChangeKind.Delete: call.Data.Remove(entity); break;
            }
            // Each change is saved and the tracker is cleared before the next one. Without this, a
            // later Update or Remove of the same key would clash with an entity that is still
            // tracked.
            await call.SaveAsync().ConfigureAwait(false);
            call.Data.ChangeTracker.Clear();
        }
        if (changes.ReleasePreviews.Count > 0)
        {
            await DeleteUnlinkedPreviewsAsync(call, changes.ReleasePreviews).ConfigureAwait(false);
        }
        return (deltas.Select(pair => new DeltaIdDto(pair.Key, pair.Value)).ToArray(), contexts.ToArray());
    }

    /// <summary>
    /// Swaps placeholder delta ids in checkpoint and fork boundary rows for the ids written earlier
    /// in this batch. Other rows, and ids that are not placeholders, pass through unchanged.
    /// </summary>
    private static TranscriptRowDto Substitute(TranscriptRowDto row, Dictionary<Guid, Guid> deltas)
        => row switch
        {
            ContextCheckpointRowDto checkpoint when deltas.TryGetValue(checkpoint.ContextDeltaId, out var id)
                => checkpoint with { ContextDeltaId = id },
            NativeContextCheckpointRowDto { ContextDeltaId: { } old } when deltas.TryGetValue(old, out var id)
                => ((NativeContextCheckpointRowDto)row) with { ContextDeltaId = id },
            ForkBoundaryRowDto boundary when deltas.TryGetValue(boundary.ContextDeltaId, out var id)
                => boundary with { ContextDeltaId = id },
            _ => row,
        };

    /// <summary>
    /// Deletes only the requested previews that no history or worker turn link still refers to.
    /// Previews that are still linked are left in place without any error.
    /// </summary>
    private static Task DeleteUnlinkedPreviewsAsync(Call call, IReadOnlyCollection<Guid> previewIds)
        => call.Set<PreviewRecordRow>().Where(e => previewIds.Contains(e.Id)
            && !call.Set<HistoryPreviewLinkRow>().Any(link => link.PreviewId == e.Id)
            && !call.Set<WorkerTurnPreviewLinkRow>().Any(link => link.PreviewId == e.Id))
            .ExecuteDeleteAsync(call.Token);

    /// <summary>Adds grant rows for visible attachments that the session does not hold yet.</summary>
    private static async Task ReconcileAttachmentGrantsAsync(Guid owner, Call call)
    {
        var grants = await VisibleGrantsAsync(call, owner).ConfigureAwait(false);
        // Loading the stored preview ids once into a set means each grant is checked in memory,
        // not with one query per grant.
        HashSet<Guid> stored = [.. await call.Set<AttachmentGrantRow>()
            .Where(row => row.SessionId == owner)
            .Select(row => row.PreviewId)
            .ToListAsync(call.Token)
            .ConfigureAwait(false)];
        // Only grants whose preview id has no row for this session yet are added, so running this
        // again adds no duplicates. Duplicates within grants itself are not filtered here.
        foreach (var grant in grants.Where(grant => !stored.Contains(grant.Id)))
        {
            // Rows are only added to the context here, and nothing is written until the caller
            // saves.
            call.Set<AttachmentGrantRow>().Add(new AttachmentGrantRow
            {
                SessionId = owner,
                PreviewId = grant.Id,
                Path = PostgreSqlStoreValues.Decode(grant.SourcePath ?? grant.SnapshotPath)
            });
        }
    }

    /// <summary>Checks that a session or project row belongs to the caller's account; other rows pass.</summary>
    private static async Task<bool> RowOwnerAuthorisedAsync(Call call, TranscriptRowDto row)
    {
        // Matching on both id and account means a row from another account fails as if it did not
        // exist.
        if (row is SessionRowDto session)
            return await call.Set<SessionRow>().AnyAsync(item => item.Id == session.Id && item.AccountKey == call.Account, call.Token).ConfigureAwait(false);
        if (row is ProjectRowDto project)
            return await call.Set<ProjectRow>().AnyAsync(item => item.Id == project.Id && item.AccountKey == call.Account, call.Token).ConfigureAwait(false);
        // Rows that are neither sessions nor projects have no account key checked here, so they
        // always pass.
        return true;
    }

    private static async Task<ContextStateDto> CommitContextAsync(Call call, CommitContextArguments args)
    {
        if (args.Decided is not null)
            await ApplyChangesAsync(call, args.Decided).ConfigureAwait(false);

        return await CommitContextAsync(call, args.Commit).ConfigureAwait(false);
    }

    /// <summary>
    /// The window of turns read from the active path: each node with its tool result and payload,
    /// the state of the questions its runs asked, and its attachment previews, in node order.
    /// </summary>
    private static async Task<TurnWindow> WindowAsync(Call call, Guid owner, List<HistoryNodeRow> rows, PathHead? head)
    {
        Guid[] resultIds = [.. rows.Where(row => row.ToolResultId is not null).Select(row => row.ToolResultId!.Value).Distinct()];
        List<ToolResultRow> results = await call.Set<ToolResultRow>().AsNoTracking()
            .Where(row => resultIds.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] payloadIds = [.. results.Select(row => row.PayloadId).Distinct()];
        List<ToolResultPayloadRow> payloads = await call.Set<ToolResultPayloadRow>().AsNoTracking()
            .Where(row => payloadIds.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false);
        // Questions are keyed by run and invocation, the pair each tool call uses to find its own.
        Guid[] runIds = [.. results.Select(row => row.RunId).Distinct()];
        List<HumanQuestionStateDto> human = await call.Set<HumanQuestionRow>().AsNoTracking()
            .Where(row => row.SessionId == owner && runIds.Contains(row.RunId))
            .Select(row => new HumanQuestionStateDto(row.RunId, row.InvocationId, row.State, row.AnswerDisplay))
            .ToListAsync(call.Token).ConfigureAwait(false);
        IQueryable<ConversationMessageRow> messages = call.Set<ConversationMessageRow>().AsNoTracking();
        List<PeerQuestionStateDto> peers = await messages
            .Where(row => row.SenderId == owner && runIds.Contains(row.RunId) && row.QuestionState != null)
            .Select(row => new PeerQuestionStateDto(row.RunId, row.InvocationId, row.QuestionState,
                messages.Where(reply => reply.ReplyTo == row.Id).Select(reply => reply.Text).FirstOrDefault()))
            .ToListAsync(call.Token).ConfigureAwait(false);
        List<PreviewDescriptorDto> previews = await HistoryDescriptorsAsync(call, [.. rows.Select(row => row.Id)]).ConfigureAwait(false);
        return new TurnWindow(RowMap.Dtos<HistoryNodeRowDto>(rows), RowMap.Dtos<ToolResultRowDto>(results),
            RowMap.Dtos<ToolResultPayloadRowDto>(payloads), previews, human, peers, VisibleCount(head));
    }

    /// <summary>The previews linked to history nodes, each held by its node, in node and link order.</summary>
    private static async Task<List<PreviewDescriptorDto>> HistoryDescriptorsAsync(Call call, IReadOnlyCollection<Guid> nodeIds) =>
        await call.Set<HistoryPreviewLinkRow>().AsNoTracking()
            .Where(link => nodeIds.Contains(link.NodeId))
            .Join(call.Set<PreviewRecordRow>().AsNoTracking(), link => link.PreviewId, preview => preview.Id,
                (link, preview) => new { link.NodeId, link.Position, preview.Id, preview.Name, preview.Classification, preview.Status })
            .OrderBy(row => row.NodeId).ThenBy(row => row.Position)
            .Select(row => new PreviewDescriptorDto(row.NodeId, row.Position, row.Id, row.Name, row.Classification, row.Status))
            .ToListAsync(call.Token).ConfigureAwait(false);

    /// <summary>The previews linked to a pending input, in link order, held by that input.</summary>
    private static async Task<List<PreviewDescriptorDto>> PendingDescriptorsAsync(Call call, Guid inputId) =>
        await call.Set<PendingPreviewLinkRow>().AsNoTracking().Where(link => link.InputId == inputId)
            .Join(call.Set<PreviewRecordRow>().AsNoTracking(), link => link.PreviewId, preview => preview.Id,
                (link, preview) => new { link.InputId, link.Position, preview.Id, preview.Name, preview.Classification, preview.Status })
            .OrderBy(row => row.Position)
            .Select(row => new PreviewDescriptorDto(row.InputId, row.Position, row.Id, row.Name, row.Classification, row.Status))
            .ToListAsync(call.Token).ConfigureAwait(false);

    /// <summary>
    /// Grants the owner read access to each linked preview that has a source or snapshot path, in
    /// the order given; a preview already granted keeps its row. The new rows are saved by the
    /// caller.
    /// </summary>
    private static async Task<List<AttachmentGrantRow>> GrantLinksAsync(Call call, Guid owner, IReadOnlyCollection<Guid> previewIds)
    {
        var grants = new List<AttachmentGrantRow>();
        if (previewIds.Count == 0)
            return grants;
        Dictionary<Guid, PreviewRecordRow> previews = await call.Set<PreviewRecordRow>().AsNoTracking()
            .Where(row => previewIds.Contains(row.Id)).ToDictionaryAsync(row => row.Id, call.Token).ConfigureAwait(false);
        Dictionary<Guid, AttachmentGrantRow> held = await call.Set<AttachmentGrantRow>()
            .Where(row => row.SessionId == owner && previewIds.Contains(row.PreviewId))
            .ToDictionaryAsync(row => row.PreviewId, call.Token).ConfigureAwait(false);
        foreach (Guid id in previewIds.Distinct())
        {
            if (!previews.TryGetValue(id, out PreviewRecordRow? preview) || (preview.SourcePath ?? preview.SnapshotPath) is not { } path)
                continue;
            if (!held.TryGetValue(id, out AttachmentGrantRow? grant))
            {
                grant = new AttachmentGrantRow { SessionId = owner, PreviewId = id, Path = path };
                call.Set<AttachmentGrantRow>().Add(grant);
            }
            grants.Add(grant);
        }
        return grants;
    }

    /// <summary>
    /// The owner's prompt queue: its revision and status, whether an open question it asked holds
    /// the queue, and the queued prompts with their inputs and attachments, in sequence order.
    /// </summary>
    private static async Task<QueueSnapshotDto> QueueAsync(Call call, Guid owner)
    {
        SessionRow session = await call.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == owner, call.Token).ConfigureAwait(false)
            ?? throw Fail.NotFound("The conversation does not exist.");
        List<PromptQueueRow> queue = await call.Set<PromptQueueRow>().AsNoTracking().Where(row => row.OwnerId == owner)
            .OrderBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] prompts = [.. queue.Select(row => row.PromptId)];
        List<InputDeliveryRow> inputs = await call.Set<InputDeliveryRow>().AsNoTracking().Where(row => prompts.Contains(row.Id))
            .OrderBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false);
        List<InputAttachmentRow> attachments = await call.Set<InputAttachmentRow>().AsNoTracking().Where(row => prompts.Contains(row.InputId))
            .OrderBy(row => row.InputId).ThenBy(row => row.Index).ToListAsync(call.Token).ConfigureAwait(false);
        bool held = await call.Set<ConversationMessageRow>().AnyAsync(row => row.SenderId == owner && row.WaitForReply
            && row.QuestionState == (int)Taldenix.Agent.Sdk.ConversationQuestionState.Open, call.Token).ConfigureAwait(false);
        return new QueueSnapshotDto(owner, session.QueueRevision, session.Status, held, RowMap.Dtos<PromptQueueRowDto>(queue),
            RowMap.Dtos<InputDeliveryRowDto>(inputs), RowMap.Dtos<InputAttachmentRowDto>(attachments));
    }

    /// <summary>Whether the conversation and its project both stand unarchived.</summary>
    private static async Task<bool> AvailableAsync(Call call, Guid owner) =>
        await call.Sessions.AnyAsync(row => row.Id == owner && !row.Archived
            && call.Projects.Any(project => project.Id == row.ProjectId && !project.Archived), call.Token).ConfigureAwait(false);

    private static InputDeliveryRow AppendQueuedInput(Call call, SessionRow session, InputDeliveryRow input)
    {
        long sequence = session.NextPromptSequence++;
        session.QueueRevision++;
        input.OwnerId = session.Id;
        input.Sequence = sequence;
        call.Set<InputDeliveryRow>().Add(input);
        call.Set<PromptQueueRow>().Add(new PromptQueueRow { PromptId = input.Id, OwnerId = session.Id, Sequence = sequence, State = 0 });
        return input;
    }

    public async Task<RecordedTurnRows> AppendTurnAsync(Call call, RecordResponseArguments args)
    {
        if (!await Contexts(call).AnyAsync(row => row.Id == args.Response.ExecutionContextId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false))
        {
            throw Fail.NotFound("The response context does not belong to this conversation.");
        }

        var owner = await call.OwnerAsync(args.OwnerId, "The response conversation does not exist.").ConfigureAwait(false);
        var response = RowMap.Entity<ModelResponseRow>(args.Response);
        response.OriginKind = owner.Kind;
        response.OriginId = owner.Id;
        // The node is tied to the response id before anything is added, so both rows refer to each
        // other from the start.
        var node = RowMap.Entity<HistoryNodeRow>(args.Node);
        node.ResponseId = response.Id;
        call.Set<ChatMessageRow>().Add(RowMap.Entity<ChatMessageRow>(args.Message));
        call.Set<ModelResponseRow>().Add(response);
        await AppendNodeAsync(call, owner, node).ConfigureAwait(false);
        await RecordPreviewsAsync(call, node.Id, args.Previews, args.Links, owner.Id).ConfigureAwait(false);

        return new RecordedTurnRows(RowMap.Dto<ModelResponseRowDto>(response), RowMap.Dto<HistoryNodeRowDto>(node));
    }

    public async Task<StoredSessionDto> CreateWorkerAsync(
        Call call,
        CreateWorkerArguments args)
    {
        SessionRow origin = await call.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == args.Worker.OriginatingSessionId,
                call.Token).ConfigureAwait(false)
            ?? throw Fail.NotFound(
                "The worker's originating session does not exist.");
        // An archived session, or a project that is missing or archived, both reject creation; the
        // project lookup also filters by archive state.
        if (origin.Archived
            || !await call.Projects.AnyAsync(
                row => row.Id == origin.ProjectId && !row.Archived,
                call.Token).ConfigureAwait(false))
        {
            throw Fail.Invalid(
                "Cannot create a worker for an archived conversation.");
        }

        WorkerOwnerVersionDto? version = args.ExpectedOwner;
        // Concurrency is checked only when the caller supplies an expected owner version; with no
        // version, the worker is created against whatever configuration is current.
        if (version != null && (origin.Revision != version.SessionRevision
            || !await call.Projects.AnyAsync(
                row => row.Id == origin.ProjectId
                    && row.Revision == version.ProjectRevision,
                call.Token).ConfigureAwait(false)))
        {
            throw Fail.Concurrency(
                "The origin configuration changed during worker admission.");
        }

        SessionRow session = RowMap.Entity<SessionRow>(args.Worker);
        session.AccountKey = call.Account;
        session.ProjectId = origin.ProjectId;
        // The number comes from a database sequence, not from the rows, so concurrent worker
        // creations never read the same maximum and collide.
        session.WorkerSequence = await call.Data.Database.SqlQueryRaw<long>(
                "SELECT nextval('memory.worker_sequence') AS \"Value\"")
            .SingleAsync(call.Token)
            .ConfigureAwait(false);
        WorkerTurnRow firstTurn = RowMap.Entity<WorkerTurnRow>(
            args.FirstTurn with { WorkerId = session.Id });
        call.Set<SessionRow>().Add(session);
        call.Set<WorkerTurnRow>().Add(firstTurn);
        call.Set<WorkerTurnPreviewLinkRow>().AddRange(args.Links
            .Select(link => RowMap.Entity<WorkerTurnPreviewLinkRow>(link with { ResponseId = firstTurn.ResponseId })));
        call.Set<UsageSummaryRow>().Add(ZeroSummary(session));
        // The first save must come before link grants, because the grants refer to the new session
        // and its links, which have to exist first.
        await call.SaveAsync().ConfigureAwait(false);
        await GrantLinksAsync(
                call,
                session.Id,
                [.. args.Links.Select(link => link.PreviewId)])
            .ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        return new StoredSessionDto(
            RowMap.Dto<SessionRowDto>(session),
            [RowMap.Dto<WorkerTurnRowDto>(firstTurn)]);
    }

    public async Task<ContextList> ListContextsAsync(OwnerArguments args, Call call)
    {
        var rows = await Contexts(call).AsNoTracking().Where(row => row.OwnerId == args.OwnerId).OrderBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false);
        var states = new List<ContextStateDto>(rows.Count);
        // Each context is resolved one at a time, in sequence order, with no extra ids passed in.
        foreach (var row in rows) states.Add(await StateAsync(call, row, Array.Empty<Guid>()).ConfigureAwait(false));
        return new ContextList(states);
    }
}
