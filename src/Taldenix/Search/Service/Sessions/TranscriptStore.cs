/*
 * Serves the session store's row-level reads and writes. Each read family takes a request enum,
 * switches on it to run an Entity Framework query or a batched projection through call.Read, and
 * throws a state failure when no case matches. Most reads first clear the change tracker and query
 * with AsNoTracking, so results reflect the database rather than cached entities. Context deltas
 * form a parent chain: WriteDeltaAsync hashes each entry on top of its parent's final hash, and
 * ReadDeltaAsync reassembles the chain and checks it. Transaction rules differ by operation: the
 * StoreValues write must run outside a shared transaction, while fork snapshots require one.
 */
namespace Taldenix.Search.Service.Sessions;

using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

internal sealed partial class TranscriptStore
{
    /// <summary>
    /// Merges the row's StoreValues into the session, then runs a delete against the same session
    /// id in the same command.
    /// </summary>
    private static Task StoreValuesOfInsertAsync(Call call, TranscriptRowDto row)
    {
        // This write is refused inside a shared transaction, even before the statement runs.
        if (call.Shared) throw Fail.Conflict("The operation cannot commit inside a shared transaction.");

        // The interpolated values become database parameters, not SQL text. The UPDATE starts from
        // an empty jsonb object when StoreValues is null and merges in the new keys with ||. The
        // IS DISTINCT FROM test skips the write when the merge would change nothing. The DELETE
        // adds the Defaults value to its WHERE clause.
        return call.Data.Database.ExecuteSqlAsync(
$$"""UPDATE "Sessions" SET "StoreValues" = COALESCE("StoreValues", '{}'::jsonb) || {{row.StoreValues}} WHERE "Id" = {{row.Id}} AND "StoreValues" IS DISTINCT FROM "StoreValues" || {{row.StoreValues}}; DELETE FROM "Sessions" WHERE "Id" = {{row.Id}} AND {{row.Defaults}}""",
            call.Token);
    }

    private static async Task<SessionWriteResult> WriteChangesAsync(Call call, SessionWriteArguments args)
    {
        // ApplyChangesAsync returns the ids of any context deltas written and the resulting
        // contexts, and both are passed straight into the result.
        var (deltas, contexts) = await ApplyChangesAsync(call, args.Changes).ConfigureAwait(false);
        // The account stays the one set on the call beforehand, both for the account check and
        // for the reply.
        return new SessionWriteResult { Outcome = call.Reply(), DeltaIds = deltas, Contexts = contexts };
    }

    /// <summary>
    /// Every case except ResumableNeedingDispatch fills Queues. Count is set to 1 on every
    /// successful path, even when no row matched.
    /// </summary>
    private static async Task<SessionRowSet> ReadQueueFamilyAsync(Call call, QueueReadArguments args)
    {
        switch (args.Request)
        {
            case QueueReads.Queue:
                var queue = await call.Data.Sessions.AsNoTracking()
                    .FirstOrDefaultAsync(e => e.Id == args.Id, call.Token).ConfigureAwait(false);
                // When the session is missing, Queues is empty and Gone carries a SubjectMissing
                // outcome. Otherwise Gone is null.
                return new SessionRowSet
                {
                    Count = 1, Queues = queue is null ? [] : [RowMap.Queue((SessionRow)queue)],
                    Gone = queue is null ? Reply.Outcome(call.Reply(), GoneOutcomes.SubjectMissing) : null,
                };
            case QueueReads.ReadyOwners:
                // Takes the longest-waiting owners first, and uses Id to break ties so that paging
                // stays stable. The same pattern (requested time, then Id) is used by the worker
                // queues below.
                var ready = await call.Data.Sessions.AsNoTracking().Where(e =>
                        (e.Kind == SessionKind || e.Kind == ProjectKind)
                        && Resumable.Contains(e.Status) && e.WorkerId == null
                        && e.PromptState == PromptReady && e.Death == null)
                    .OrderBy(e => e.LastWorkGrantedAt).ThenBy(e => e.Id).Take(args.Limit).ToListAsync(call.Token).ConfigureAwait(false);
                // Ready session and project owners are mapped first. ProjectRowsAsync then
                // supplies project rows for them, and those are appended after the owners.
                var rows = ready.Select(e => RowMap.Queue(e)).ToList();
                ProjectRow[] projects = await ProjectRowsAsync(call, rows).ConfigureAwait(false);
                rows.AddRange(call.Read(projects, RowMap.Queue));
                return new SessionRowSet { Count = 1, Queues = rows };
            // Worker sessions below the given owner whose memories prompt is requested, unclaimed
            // and ready. The oldest MemoriesRequestedAt comes first, up to Limit.
            case QueueReads.MemoriesBelow:
                var below = await call.Data.Sessions.AsNoTracking().Where(e =>
                        e.OwnerId == args.Id && e.Kind == WorkerKind
                        && e.MemoriesStatus == PromptRequested
                        && Resumable.Contains(e.Status) && e.MemoriesWorkerId == null
                        && e.MemoriesPromptState == PromptReady && e.Death == null)
                    .OrderBy(e => e.MemoriesRequestedAt).ThenBy(e => e.Id).Take(args.Limit).ToListAsync(call.Token).ConfigureAwait(false);
                return new SessionRowSet { Count = 1, Queues = below.Select(e => RowMap.Queue(e, true)).ToList() };
            case QueueReads.SessionReports:
                // Unlike the other worker queues, this one has no Take, so all matching report
                // rows are returned.
                var reports = await call.Data.Sessions.AsNoTracking().Where(e =>
                        e.OwnerId == args.Id && e.Kind == WorkerKind
                        && e.PresentationStatus == PromptRequested && Resumable.Contains(e.Status)
                        && e.PresentationWorkerId == null && e.PresentationPromptState == PromptReady && e.Death == null)
                    .OrderBy(e => e.PresentationRequestedAt).ThenBy(e => e.Id).ToListAsync(call.Token).ConfigureAwait(false);
                return new SessionRowSet { Count = 1, Queues = reports.Select(e => RowMap.Queue(e, bachelors: true)).ToList() };
            // Same shape as MemoriesBelow, but built on the files columns (FilesStatus,
            // FilesWorkerId, FilesPromptState, FilesRequestedAt).
            case QueueReads.FilesBelow:
                var filed = await call.Data.Sessions.AsNoTracking().Where(e =>
                        e.OwnerId == args.Id && e.Kind == WorkerKind
                        && e.FilesStatus == PromptRequested
                        && Resumable.Contains(e.Status) && e.FilesWorkerId == null
                        && e.FilesPromptState == PromptReady && e.Death == null)
                    .OrderBy(e => e.FilesRequestedAt).ThenBy(e => e.Id).Take(args.Limit).ToListAsync(call.Token).ConfigureAwait(false);
                return new SessionRowSet { Count = 1, Queues = filed.Select(e => RowMap.Queue(e, files: true)).ToList() };
            case QueueReads.ResumableNeedingDispatch:
                // A resumable owner needs dispatch only once a user message exists.
                // LastUserMessageId being non-null is what makes the Value read in the projection
                // valid.
                var needing = await call.Data.Sessions.AsNoTracking().Where(e =>
                        (e.Kind == SessionKind || e.Kind == ProjectKind)
                        && Resumable.Contains(e.Status) && e.WorkerId == null && e.PromptState == PromptReady
                        && e.LastUserMessageId != null && e.Death == null)
                    .Select(e => new ResumeSizeRow(e.Id, e.OriginId, e.Kind, e.LastUserMessageId!.Value))
                    .ToListAsync(call.Token).ConfigureAwait(false);
                // Only this case fills ResumeSizes. The query has no ordering and no Take, so
                // every matching owner is returned in database order.
                return new SessionRowSet { Count = 1, ResumeSizes = needing.ToArray() };
        }
        // Reached only for a request value that none of the cases above handles.
        throw Fail.State("The queue read is not recognized.");
    }

    /// <summary>
    /// Appends presentation rows for the given owners to rows. Project owners get an extra project
    /// row, every owner gets a summary row, and process rows are added once when any owner has a
    /// worker.
    /// </summary>
    private static async Task AddOwnersAsync(Call call, List<TranscriptRowDto> rows, IReadOnlyList<SessionRow> owners)
    {
        // Only owners of ProjectKind are looked up as projects. When there are none, the project
        // projection is skipped entirely.
        AsyncProject[] wanted = owners.Where(e => e.Kind == ProjectKind).Select(e => new AsyncProject(e.Id)).ToArray();
        if (wanted.Length > 0)
        {
            AsyncProject[] extra = await call.Read(wanted, AsyncProjections.Get).ConfigureAwait(false);
            rows.AddRange(call.Read(call.Read(extra, AsyncProjections.Row),
                e => RowMap.Owner(e.Device, e.Project, e.Workers, e.Note, e.Notice)));
        }
        AsyncSummary[] details = await call.Read(owners.Select(e => new AsyncSummary(e.Id)).ToArray(), AsyncProjections.Get).ConfigureAwait(false);
        // Owners without a worker map to a bare row. For the others, the first coverage flag is
        // true when coverage is neither complete nor unavailable (partial), and the second is true
        // when it is anything but unavailable.
        rows.AddRange(call.Read(call.Read(details, AsyncProjections.Row),
            e => e.Worker is null ? RowMap.Owner(e.Value)
                : RowMap.Owner(e.Value, e.Worker, e.Usage, e.UsageLayers,
                    e.Coverage is not CoverageComplete and not CoverageUnavailable,
                    e.Coverage != CoverageUnavailable,
                    e.Activity, e.WorkerStatus, e.OldestByWorker, e.OldestAnyWorker,
                    e.MemoryCount, e.MemoryCapacity, e.FileCount, e.FileCapacity, e.BackgroundCount,
                    e.RecentCount, e.RecentItem, e.BackgroundItem,
                    e.PreviewCount, e.PreviewBytes)));
        if (owners.Any(e => e.WorkerId is not null))
        {
            // Process rows with scope Cli or Runtime are added once per call, not once per owner.
            // They are included only if at least one owner has a WorkerId.
            rows.AddRange(call.Data.Processes.AsNoTracking().Where(e => e.Scope == "Cli" || e.Scope == "Runtime").AsEnumerable().Select(RowMap.Process));
        }
    }

    /// <summary>
    /// Adds one queue-count row per owner id, holding the resume, memories, files and reports
    /// counts from the batched projection.
    /// </summary>
    private static async Task AddQueuesAsync(Call call, List<TranscriptRowDto> rows, Guid[] ownerIds)
    {
        AsyncQueueCounts[] items = await call.Read(ownerIds.Select(e => new AsyncQueueCounts(e)).ToArray(), AsyncProjections.Get).ConfigureAwait(false);
        rows.AddRange(call.Read(call.Read(items, AsyncProjections.Row),
            e => new QueueCountsRowDto(e.Owner, e.Resume, e.Memories, e.Files, e.Reports)));
    }

    /// <summary>
    /// Returns at most one session: the owner that the worker's current activity belongs to. When
    /// the projection reports no session, Count is 0.
    /// </summary>
    private static async Task<SessionRowSet> ReadWorkerFamilyAsync(Call call, WorkerReadArguments args)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(args);
        var item = new AsyncWorkerActivity(args.WorkerId);
        // The read is started before the tracker is cleared and awaited afterwards.
        var task = call.Read([item], AsyncProjections.Get).ConfigureAwait(false);
        call.Data.ChangeTracker.Clear();
        var read = (await task)[0];
        // The single projected item supplies the session id, activity, item kind and claim time. A
        // null SessionId yields an empty Sessions list.
        return new SessionRowSet { Sessions = read.SessionId is null ? [] : [RowMap.Owner(read.SessionId.Value, read.Activity, read.ItemKind, read.ItemClaimedAt)], Count = read.SessionId is null ? 0 : 1 };
    }

    /// <summary>
    /// The tracker is cleared up front so that the projections below read current database state.
    /// </summary>
    private static async Task<SessionRowSet> ReadConversationFamilyAsync(Call call, ConversationReadArguments args)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(args); call.Data.ChangeTracker.Clear();
        switch (args.Request)
        {
            case ConversationReads.Conversation:
                var (session, recent, frontier) = call.Read(await call.Read([new AsyncConversation(args.SessionId)], AsyncProjections.Get).ConfigureAwait(false), AsyncProjections.Row);
                // When the conversation's frontier names an origin and that project resolves, the
                // project is returned alongside the session. Otherwise only the session is
                // returned.
                IReadOnlyList<SessionRow> pair = frontier?.OriginId is { } origin
                    && call.Read(await call.Read([new AsyncProject(origin)], AsyncProjections.Get).ConfigureAwait(false),
                        AsyncProjections.Row) is { } found
                    ? [session, found] : [session];
                // Recent and frontier data are attached only to the requested session's row. The
                // origin project row gets null for both.
                return new SessionRowSet { SelectedSessions = pair.Select(e => RowMap.Session(e, e.Id == session.Id ? recent : null, e.Id == session.Id ? frontier : null)).ToList(), Count = 1 };
            case ConversationReads.SessionListing:
                // Three chained reads: fetch a page of the session list, turn it into ids, then
                // load the rows for those ids.
                var sessions = await call.Read(await call.Read(await call.Read([new AsyncSessionList(args.Offset, args.Limit)],
                    AsyncProjections.Page).ConfigureAwait(false), AsyncProjections.Ids).ConfigureAwait(false),
                    AsyncProjections.Row);
                var projectItem = new AsyncProject(args.ProjectId);
                var projectRead = await call.Read([projectItem], AsyncProjections.Page).ConfigureAwait(false);
                var project = call.Read(projectRead, AsyncProjections.Row);
                var allRows = new List<TranscriptRowDto>();
                // The project row, when present, is placed before the session summaries in
                // Sessions. Count still counts only the session summaries.
                if (project is not null) allRows.Add(RowMap.Owner(project));
                // More is true if either the session page or the project page has further rows.
                // Truncated is set only when both do.
                var more = new[] { sessions.Has, project?.Has ?? false };
                foreach (var e in sessions.Values) allRows.Add(RowMap.Summary(e.Id, e.Request, e.Status, e.WorkerId, e.PromptState, e.Death, e.IdleMilestoneSequence, e.IdleSinceMs, e.CreatedAt, e.PromptClaimedAt, e.ProjectId, e.AccountKey, e.BusyMilestoneSequence, e.OriginId, e.CreationSourceId, e.QueuedSuccessorId, e.TotalCompactions, e.Owner));
                // For example, if the session page has more rows and the project is null, more is
                // [true, false]: More is true and Truncated stays null. With [true, true],
                // Truncated is set.
                return new SessionRowSet { Sessions = allRows, Count = sessions.Values.Length, More = more.Any(e => e),
                    Truncated = more.Length > 0 && more.All(e => e) ? AdditionalSessionsTruncated : null };
            case ConversationReads.LoadOlderHistory:
                // BeforeSequence must be present for this request; the Value read throws when it
                // is null. The projection's row is returned as the whole result.
                return call.Read(await call.Read([new AsyncOlderHistory(args.ConversationId, args.BeforeSequence!.Value, args.Limit, args.AllBranches)],
                    AsyncProjections.Get).ConfigureAwait(false), AsyncProjections.Row);
            case ConversationReads.UserMessageHistory:
                // BeforeRequestedAt and BeforeId together form the paging cursor, and both must be
                // present.
                var history = await call.Read(await call.Read([new AsyncUserMessageHistory(args.SessionId, args.BeforeRequestedAt!.Value, args.BeforeId!.Value, args.Limit)],
                    AsyncProjections.Page).ConfigureAwait(false), AsyncProjections.Ids).ConfigureAwait(false);
                return new SessionRowSet
                {
                    Count = history.Values.Length,
                    UserMessages = history.Values.Select(e =>
                        RowMap.UserMessage(e.EventId, e.RequestedAt, e.AcceptedAt, e.UserOrder, e.Payload,
                            e.Id is null ? "unavailable" : null, e.Chain, e.Position!.Value, e._recent, e.Page)).ToArray(),
                };
        }
        throw Fail.State("The conversation read is not recognized.");
    }

    /// <summary>
    /// Reads the human-facing state of one session: its multitool, its open question, its question
    /// cards, and the human prompts the user has submitted.
    /// </summary>
    private static async Task<SessionRowSet> ReadHumanFamilyAsync(Call call, HumanReadArguments args)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(args); call.Data.ChangeTracker.Clear();
        switch (args.Request)
        {
            case HumanReads.Multitool:
                var multitool = await call.Data.Multitools.AsNoTracking().FirstOrDefaultAsync(e => e.SessionId == args.SessionId, call.Token).ConfigureAwait(false);
                // A session has at most one multitool row as far as this read is concerned;
                // FirstOrDefault picks any match.
                return new SessionRowSet { Count = multitool is null ? 0 : 1, Multitools = multitool is null ? [] : [RowMap.Multitool(multitool)] };
            case HumanReads.OpenQuestion:
                // Takes two rows so that a duplicate can be detected. Exactly one open question
                // counts as a result; both zero and two return nothing.
                var questions = await call.Data.HumanQuestions.AsNoTracking()
                    .Where(e => e.SessionId == args.SessionId && e.Kind == QuestionKind && e.Status == QuestionOpen)
                    .OrderByDescending(e => e.Position).Take(2).ToListAsync(call.Token).ConfigureAwait(false);
                return new SessionRowSet { Count = questions.Count == 1 ? 1 : 0, Questions = questions.Count == 1 ? [RowMap.Question(questions[0])] : [] };
            case HumanReads.HumanQuestions:
                // The newest positions come first. Offset and Limit page over every question of
                // QuestionKind, whatever its status.
                var cards = await call.Data.HumanQuestions.AsNoTracking()
                    .Where(e => e.SessionId == args.SessionId && e.Kind == QuestionKind)
                    .OrderByDescending(e => e.Position).Skip(args.Offset).Take(args.Limit)
                    .ToListAsync(call.Token).ConfigureAwait(false);
                return new SessionRowSet { Count = cards.Count, Questions = cards.Select(RowMap.Question).ToList() };
            case HumanReads.HumanPrompts:
                // Selects requests whose idempotency key has the human-question user prefix and
                // that include a HumanPrompt item. The newest RequestedAt comes first, with Id
                // descending to break ties. This query does not use AsNoTracking.
                var requests = await call.Data.HumanEventRequests
                    .Where(e => e.SessionId == args.SessionId && e.IdempotencyKey.StartsWith("human_question_user:")
                        && e.Items.Any(item => item.EventKind == HumanPrompt))
                    .OrderByDescending(e => e.RequestedAt).ThenByDescending(e => e.Id)
                    .Skip(args.Offset).Take(args.Limit).ToListAsync(call.Token).ConfigureAwait(false);
                var targeted = new UserMessageTarget(UserOrigin, PromptPending);
                foreach (var request in requests)
                {
                    // Single throws unless the request has exactly one HumanPrompt item.
                    var item = request.Items.Single(e => e.EventKind == HumanPrompt);
                    // The claimed payload takes precedence, and the queued payload is used only
                    // when nothing has been claimed. The chosen value is what the checks below
                    // validate and what RowMap.UserMessage maps.
                    request.Payload = item.ClaimedPayload ?? item.QueuedPayload;
                    // Accepts only schema 1, or the target schema with a target equal to a pending
                    // user origin. Any other payload, or one that cannot be read, is reported as
                    // corrupt rather than skipped.
                    if (System.Text.Json.JsonSerializer.Deserialize<UserMessagePayloadV1>(
                        request.Payload, Json.Storage) is not { } stored
                        || stored.SchemaVersion is not 1 && stored.SchemaVersion != targeted.SchemaVersion
                        || (stored.SchemaVersion == targeted.SchemaVersion
                            && !System.Text.Json.JsonSerializer.Deserialize<UserMessageTargetPayloadV2>(
                                request.Payload, Json.Storage)!.Target.Equals(targeted)))
                        throw Fail.Corruption("A human prompt history row is corrupt.");
                }
                return new SessionRowSet { Count = requests.Count, UserMessages = requests.Select(RowMap.UserMessage).ToArray() };
        }
        throw Fail.State("The human-state read is not recognized.");
    }

    private static async Task<SessionRowSet> ReadUsageFamilyAsync(Call call, UsageReadArguments args)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(args);
        // LostGrants is answered directly, ordered by Sequence and capped at Limit, without
        // clearing the tracker.
        if (args.Request == UsageReads.LostGrants)
        {
            var lost = await call.Data.DatabaseLostGrants.AsNoTracking().Where(e => e.Subject == args.Subject)
                .OrderBy(e => e.Sequence).Take(args.Limit).ToListAsync(call.Token).ConfigureAwait(false);
            return new SessionRowSet { LostGrants = lost.Select(e => new LostGrantRowDto(e.Subject, e.Sequence, e.GrantId.ToString(), e.LostCountBeforeEvent)).ToArray(), Count = lost.Count };
        }
        call.Data.ChangeTracker.Clear();
        // SessionDisplayUsage reads one id. ProjectUsage reads the project's sessions, and
        // WorkerUsage reads non-worker sessions that are the id itself or are owned by it; both
        // are ordered by Id and capped at Limit. Any other request yields no ids, so an empty set
        // comes back instead of an error.
        var ids = args.Request switch
        {
            UsageReads.SessionDisplayUsage => new[] { args.Id },
            UsageReads.ProjectUsage => await call.Data.Sessions.AsNoTracking().Where(e => e.ProjectId == args.Id).OrderBy(e => e.Id).Select(e => e.Id).Take(args.Limit).ToArrayAsync(call.Token).ConfigureAwait(false),
            UsageReads.WorkerUsage => await call.Data.Sessions.AsNoTracking().Where(e => e.Kind != WorkerKind && (e.Id == args.Id || e.OwnerId == args.Id)).OrderBy(e => e.Id).Select(e => e.Id).Take(args.Limit).ToArrayAsync(call.Token).ConfigureAwait(false),
            _ => [],
        };
        var items = await call.Read(ids.Select(e => new AsyncUsageSummary(e)).ToArray(), AsyncProjections.Get).ConfigureAwait(false);
        // The two coverage flags follow the same rule as in AddOwnersAsync: partial coverage, and
        // coverage being available.
        var summaries = call.Read(call.Read(items, AsyncProjections.Row),
            e => RowMap.Usage(e.Owner, e.Usage, e.UsageLayers,
                e.Coverage != CoverageComplete && e.Coverage != CoverageUnavailable,
                e.Coverage != CoverageUnavailable));
        return new SessionRowSet { UsageSummaries = summaries.ToArray(), Count = summaries.Count };
    }

    /// <summary>
    /// Gathers everything a fork needs from one session: owner rows, history nodes, contexts,
    /// background turns for worker sessions, and always-attached documents.
    /// </summary>
    private static async Task<ForkSourceRows> ReadForkSourceFamilyAsync(Call call, ForkSourceReadArguments args)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(args); call.Data.ChangeTracker.Clear();
        // Fork snapshots require a shared transaction, so that every read below sees one
        // consistent state.
        if (!call.Shared) throw Fail.Conflict("Fork snapshots must be requested inside a shared transaction.");
        var session = await call.Data.Sessions.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == args.SessionId, call.Token).ConfigureAwait(false);
        // A missing session is reported through the outcome, with no rows, rather than by
        // throwing.
        if (session is null) return new ForkSourceRows { Outcome = Reply.SubjectMissing(call.Reply()) };
        var rows = new List<TranscriptRowDto>();
        await AddOwnerAsync(call, rows, session.Id).ConfigureAwait(false);
        // A session with no head node contributes no history nodes, but its contexts and documents
        // are still read.
        if (session.HeadNodeId is { } visible)
        {
            // Exact mode copies the whole history from position 0. Otherwise only the visible
            // history is copied.
            var walk = args.Exact ? HistoryRange([visible], 0L) : VisibleHistory(visible);
            rows.AddRange(await NodesAsync(call, walk).ConfigureAwait(false));
        }
        rows.AddRange(await ContextsAsync(call, session.Id).ConfigureAwait(false));
        if (session.Kind == WorkerKind)
        {
            // Only worker sessions carry background turns. For other kinds, this query does not
            // run.
            rows.AddRange(await call.Data.BackgroundWorkerTurns.AsNoTracking().Where(e => e.WorkerId == session.Id).Select(e => RowMap.BackgroundTurn(e)).ToListAsync(call.Token).ConfigureAwait(false));
        }
        IReadOnlyList<AlwaysAttachedSource> document = call.Read(await call.Read([new AsyncAlwaysAttachedDocument(session.Id)],
            AsyncProjections.Get).ConfigureAwait(false), AsyncProjections.Row);
        // Each always-attached source contributes its document together with its strategy key.
        rows.AddRange(document.Select(e => RowMap.AlwaysAttached(e.Document, e.StrategyKey)));
        return new ForkSourceRows { Outcome = call.Reply(), Rows = rows };
    }

    /// <summary>
    /// Appends a delta to the context chain and returns its new id. The delta's rows are saved
    /// immediately through call.SaveAsync.
    /// </summary>
    private static async Task<Guid> WriteDeltaAsync(Call call, ContextSplitDto split, Guid? parentDeltaId)
    {
        ArgumentNullException.ThrowIfNull(call);
        // KeptEntries is the count of indexes inherited from the parent chain. This delta then
        // adds its own entries starting at that index.
        if (split.KeptEntries > split.EntryCount) throw Fail.Invalid("A delta cannot settle more entries than it holds.");
        // A null parentDeltaId starts a root delta at depth 0. A given id must resolve to an
        // existing delta, or the write is rejected.
        var parent = parentDeltaId is { } id ? await call.Data.ContextDeltas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, call.Token).ConfigureAwait(false) : null;
        if (parentDeltaId is { } && parent is null) throw Fail.Invalid("The parent context delta does not exist.");

        var entries = split.Entries.ToArray();
        // Entries get consecutive indexes continuing from KeptEntries. For example, with
        // KeptEntries 3 and two entries, the indexes are 3 and 4, the string keys are "3" and "4",
        // and EntryCount becomes 5.
        var made = new DeltaEntry[entries.Length];
        using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
        {
            // Each entry's hash covers the parent's final hash plus all entry bytes up to and
            // including that entry. GetCurrentHash keeps the running state after each entry, so
            // the chaining carries forward within the delta as well. Because of this, any change
            // to an earlier byte alters every later hash.
            if (parent is { }) hash.AppendData(parent.Hash);
            for (var i = 0; i < entries.Length; i++)
            {
                // Empty entries are rejected, so every stored index holds data.
                if (entries[i].IsEmpty) throw Fail.Corruption("A context entry must contain bytes.");
                hash.AppendData(entries[i].Span);
                // Each DeltaEntry stores a copy of its bytes and the running hash at that point.
                // DelId is filled in below, once the delta id exists.
                made[i] = new DeltaEntry((split.KeptEntries + i).ToString(CultureInfo.InvariantCulture), split.KeptEntries + i, entries[i].ToArray(), hash.GetCurrentHash());
            }
        }
        // A delta that adds no entries carries its parent's hash forward. A root delta with no
        // entries stores an empty hash.
        var last = made.Length == 0 ? (parent?.Hash ?? Array.Empty<byte>()) : made[^1].Hash;
        // Depth is one more than the parent's, so a parent at depth 2 gives 3. The delta's Hash is
        // the running hash computed above.
        var delta = new ContextDelta { Id = Guid.NewGuid(), ParentDeltaId = parentDeltaId, Depth = parent is null ? 0 : parent.Depth + 1, EntryCount = split.KeptEntries + entries.Length, KeptEntries = split.KeptEntries, Hash = last };
        // Records are immutable here, so each entry is rebuilt with the new delta id before it is
        // added.
        for (var i = 0; i < made.Length; i++) made[i] = made[i] with { DelId = delta.Id };
        call.Data.ContextDeltas.Add(delta);
        call.Data.ContextDeltaEntries.AddRange(made);
        await call.SaveAsync().ConfigureAwait(false);
        // The delta and its entries are detached once saved, so that later reads on the same
        // context are not served from tracked copies of these rows.
        call.Data.ContextDeltas.Entry(delta).State = EntityState.Detached;
        foreach (var entry in made) call.Data.ContextDeltaEntries.Entry(entry).State = EntityState.Detached;
        return delta.Id;
    }

    /// <summary>
    /// Loads a delta and the entries of its whole ancestor chain as one ordered context. A delta id
    /// that does not resolve fails as not found.
    /// </summary>
    private static async Task<ContextChainDto> ReadDeltaAsync(Call call, Guid deltaId)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(deltaId);
        var delta = await call.Data.ContextDeltas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == deltaId, call.Token).ConfigureAwait(false)
            ?? throw Fail.NotFound($"Context delta {deltaId:D} does not exist.");
        // ReadChainAsync collects rows across the chain using ChainDataQuery. The delta's own
        // EntryCount is the length that RequireContiguous checks against.
        var rows = await ReadChainAsync(call, deltaId, ChainDataQuery).ConfigureAwait(false);
        // The chain must return exactly EntryCount rows with indexes 0..n-1. A missing ancestor or
        // a gap in any window surfaces here as damage, not as a shorter context.
        RequireContiguous(rows, delta.EntryCount, deltaId);
        // The entry bytes are returned in chain order together with the delta's counts and the
        // reply outcome.
        return new ContextChainDto
        {
            Outcome = call.Reply(), DeltaId = deltaId, EntryCount = delta.EntryCount,
            KeptEntries = delta.KeptEntries, Entries = rows.Select(e => (ReadOnlyMemory<byte>)e.Data).ToArray(),
        };
    }

}
