/*
 * Implements the session, project, worker, question and input-queue handlers that the routing
 * table dispatches to. Each handler takes a Call carrying the context, account key, connection and
 * token. It checks ownership first, through OwnerAsync or an account filter, then either maps rows
 * to contract DTOs or changes tracked rows and saves them once with SaveAsync. Metadata writes use
 * Revision as an optimistic check and raise it only on real changes. Some handlers run raw SQLite
 * commands on call.Connection in their own transactions where a single statement or a deferred
 * snapshot read is needed.
 */
using Microsoft.EntityFrameworkCore;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Storage;
using ContractMessages = Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private static async Task<ContractMessages.OpenResult> OpenAsync(Call call, ContractMessages.OpenArguments args)
    {
        // The duplicate check looks at every session row, not only those of the caller's account,
        // and reports a clash as a concurrency failure.
        if (await call.Get<SessionRow>().AnyAsync(row => row.Id == args.SessionId, call.Token).ConfigureAwait(false))
        {
            throw Fail.Concurrency($"Session {args.SessionId} already exists.");
        }

        ProjectRow project = await call.Projects
            .Include(row => row.Sessions)
            .FirstOrDefaultAsync(row => row.Id == args.ProjectId, call.Token)
            .ConfigureAwait(false)
            ?? throw Fail.NotFound($"Project {args.ProjectId} does not exist.");
        // Validation runs after both lookups, so a duplicate id or a missing project is reported
        // before any argument error.
        Validate(args);
        SessionRow session = row<SessionRow>(args.ProjectId, args.SessionId, args.ProjectRevision, args.Name, args.Model, args.Grants, args.ReadGrants, args.Mode, args.AllowRuntimeBackgroundWork, args.Roots);
        call.Add(session);
        call.Add(ZeroSummary(session));
        // The opening Started event takes LogId 0 and the session's Updated time, so the log
        // begins at the session's creation instant.
        call.Add(new SessionEventRow { Id = NewId(), SessionId = session.Id, LogId = 0, Kind = (byte)TranscriptKind.Started, Input = KindName(args.Kind), Payload = args.Tools, Timestamp = session.Updated, Status = (byte)EventStatus.Open });
        // The project's revision is set to the caller's value, not incremented, and its access and
        // update times follow the new session; all added and changed rows go out in the single
        // save below.
        project.Revision = args.ProjectRevision;
        project.LastAccessed = session.Updated;
        project.Updated = session.Updated;
        await call.SaveAsync().ConfigureAwait(false);
        ContractMessages.StoredSessionDto dto = (await StoredAsync(call, [session]).ConfigureAwait(false))[0];
        return new ContractMessages.OpenResult(dto, 1);
    }

    private static async Task<ContractMessages.AttentionList> ReadSessionAttentionAsync(Call call, ContractMessages.AttentionArguments args)
    {
        List<ConversationMessageRow> rows = await call.Get<ConversationMessageRow>()
            .Where(row => row.SessionId == args.SessionId && row.AccountKey == call.Account && !row.Resolved)
            .OrderBy(row => row.Deadline ?? long.MaxValue)
            .ThenBy(row => row.Timestamp)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new ContractMessages.AttentionList(rows.Select(row => new ContractMessages.ConversationMessageRowDto
        {
            Id = row.Id,
            SessionId = row.SessionId,
            ToolCallId = row.ToolCallId,
            Kind = row.Kind,
            Message = row.Message,
            Guidance = row.Guidance,
            Urgency = row.Urgency,
            Autonomous = row.Autonomous,
            Deadline = row.Deadline,
            QuestionState = row.QuestionState,
            AnswerActor = row.AnswerActor,
            AnswerState = row.AnswerState,
            Answer = row.Answer,
            NextStep = row.NextStep,
            ResponseJson = row.ResponseJson,
            ResolutionReason = row.ResolutionReason,
            AnsweredAt = row.AnsweredAt,
            Timestamp = row.Timestamp,
            Resolved = row.Resolved,
            Project = row.AccountKey,
        }).ToList());
    }

    private static async Task<ContractMessages.MessageResult> ReadConversationMessageAsync(Call call, ContractMessages.IdArguments args)
    {
        // The account check uses the owning session's AccountKey through the join, so a message in
        // another account's session yields null, exactly like a missing id.
        ConversationMessageRow? row = await call.Get<ConversationMessageRow>()
            .Where(message => message.Id == args.Id)
            .Join(
                call.Sessions,
                message => message.SessionId,
                session => session.Id,
                (message, session) => new { message, session.AccountKey })
            .Where(joined => joined.AccountKey == call.Account)
            .FirstOrDefaultAsync(call.Token)
            .ConfigureAwait(false) is { } joined
            ? joined.message
            : null;
        return new ContractMessages.MessageResult(row == null ? null : new ContractMessages.ConversationMessageRowDto
        {
            Id = row.Id,
            SessionId = row.SessionId,
            ToolCallId = row.ToolCallId,
            Kind = row.Kind,
            Message = row.Message,
            Guidance = row.Guidance,
            Urgency = row.Urgency,
            Autonomous = row.Autonomous,
            Deadline = row.Deadline,
            QuestionState = row.QuestionState,
            AnswerActor = row.AnswerActor,
            AnswerState = row.AnswerState,
            Answer = row.Answer,
            NextStep = row.NextStep,
            ResponseJson = row.ResponseJson,
            ResolutionReason = row.ResolutionReason,
            AnsweredAt = row.AnsweredAt,
            Timestamp = row.Timestamp,
            Resolved = row.Resolved,
            Project = row.AccountKey,
        });
    }

    /// <summary>
    /// QuestionState 0 selects the questions counted here; Min over the nullable Deadline returns
    /// null when none match instead of throwing.
    /// </summary>
    private static async Task<ContractMessages.DeadlineResult> ReadConversationQuestionDeadlineAsync(Call call, ContractMessages.NoArguments none) =>
        new(await AccountMessages(call)
            .Where(row => row.QuestionState == 0)
            .MinAsync(row => row.Deadline, call.Token)
            .ConfigureAwait(false));

    private static async Task<ContractMessages.MessageList> ReadConversationQuestionsAsync(Call call, ContractMessages.OwnerArguments args)
    {
        // The session filter is applied inside AccountMessages and QuestionPredicate narrows the
        // result further, so only the account's matching questions for that session are returned,
        // oldest first.
        IReadOnlyList<ConversationMessageRow> rows = await QuestionPredicate(AccountMessages(
            call,
            builder => builder.Where(row => row.SessionId == args.Session.Date)))
            .OrderBy(row => row.Timestamp)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new ContractMessages.MessageList(rows.Select(row => RowMap.Dto<ContractMessages.ConversationMessageRowDto>(row)).ToList());
    }

    private static async Task<ContractMessages.ConversationContextRows> ReadConversationContextAsync(Call call, ContractMessages.OwnerArguments args)
    {
        // Both projections take the newest @limit rows in the inner query and re-sort them oldest
        // first outside, so a window is always the latest events, presented in time order.
        const int HistoryWindow = 90;
        const string TypedHistoryProjection = """
                select kind, input, payload, timestamp, id
                from (
                    select kind, input, payload, timestamp, logId as id
                    from session_events
                    where sessionId = @session and status = 1
                        and input is not null and length(trim(input)) <> 0
                        and kind in (3, 4)
                    order by timestamp desc, logId desc
                    limit @limit
                ) recent
                order by timestamp, id
                """;
        // Kinds 3, 4 and 7 pass unconditionally; kinds 1 and 2 pass only when status is 1 and
        // input is not blank.
        const string TypedContextProjection = """
                select kind, input, payload, timestamp, id
                from (
                    select kind, input, payload, timestamp, logId as id
                    from session_events
                    where sessionId = @session and kind in (1, 2, 3, 4, 6, 7)
                        and (
                            kind in (3, 4, 7)
                            or (kind in (1, 2) and status = 1
                                and input is not null and length(trim(input)) <> 0)
                        )
                    order by timestamp desc, logId desc
                    limit @limit
                ) recent
                order by timestamp, id
                """;
        // Each read runs in its own deferred transaction, so the history and the later context
        // read are separate snapshots and rows can change between them.
        List<ContractMessages.ConversationContextRow> history = WithOpenConnection(call, () =>
        {
            using Microsoft.Data.Sqlite.SqliteTransaction transaction =
                (Microsoft.Data.Sqlite.SqliteTransaction)call.Connection.BeginTransaction(deferred: true);
            // Asks for one row more than the window only to learn whether older history exists:
            // with 120 eligible events the count is 91 and the flag below is set, with 40 it is 40
            // and the flag stays false.
            int availableBefore = ReadTypedContextRows(
                call.Connection,
                transaction,
                args.Session,
                HistoryWindow + 1,
                2147483645,
                TypedHistoryProjection,
                "ContextHistory").Count;
            List<ContractMessages.ConversationContextRow> rows = ReadTypedContextRows(
                call.Connection,
                transaction,
                args.Session,
                HistoryWindow,
                2147483646,
                TypedHistoryProjection,
                "ContextHistory").AsEnumerable().Reverse().ToList();
            if (rows.Count > 0)
            {
                // The flag goes on the first row of the reversed list only; the other rows keep
                // their default.
                rows[0].ContextWindowStart = availableBefore >= HistoryWindow + 1;
            }
            return rows;
        });

        // With no history the context read is skipped and the result carries a zero history count.
        if (history.Count == 0)
        {
            return new([], 0);
        }

        IReadOnlyList<ContractMessages.ConversationContextRow> context = WithOpenConnection(call, () =>
        {
            using Microsoft.Data.Sqlite.SqliteTransaction transaction =
                (Microsoft.Data.Sqlite.SqliteTransaction)call.Connection.BeginTransaction(deferred: true);
            // Reads up to twice the history window. The upper bound is derived from the history's
            // lower timestamp bound, but never above the fixed cap.
            return ReadTypedContextRows(
                call.Connection,
                transaction,
                args.Session,
                HistoryWindow * 2,
                long.Min(ContractMessages.ConversationContextRows.LowerTimestampBound(history) + 2147481646L, 2147483646L),
                TypedContextProjection,
                "ContextProjection");
        });
        // Rows are sorted again here by event time, then id, so the answer does not depend on the
        // order ReadTypedContextRows returned them in.
        return new([.. context.OrderBy(row => row.EventTimestamp).ThenBy(row => row.Id)], history.Count);
    }

    private static async Task<ContractMessages.HumanQuestionList> ReadOpenHumanQuestionsAsync(Call call, ContractMessages.PluginArguments args)
    {
        ConversationMessageRow[] rows = await QuestionPredicate(AccountMessages(
            call,
            builder => builder.Where(row => row.SessionId == args.SessionId)))
            .OrderBy(row => row.Timestamp)
            .ToArrayAsync(call.Token)
            .ConfigureAwait(false);
        // A null message becomes an empty string and a null deadline becomes -1, so consumers get
        // non-null values.
        return new ContractMessages.HumanQuestionList(rows.Select(row => new ContractMessages.HumanQuestionRow
        {
            Question = new NotificationId(row.Id),
            Session = new SessionId(row.SessionId),
            Message = row.Message ?? "",
            Deadline = row.Deadline ?? -1,
        }).ToArray());
    }

    private static async Task<ContractMessages.IdList> TouchHumanQuestionSessionsAsync(Call call, ContractMessages.PluginArguments args)
    {
        using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            (Microsoft.Data.Sqlite.SqliteTransaction)await call.Connection.BeginTransactionAsync(call.Token)
                .ConfigureAwait(false);
        return WithOpenConnection(call, () =>
        {
            using Microsoft.Data.Sqlite.SqliteCommand touch = call.Connection.CreateCommand();
            touch.Transaction = transaction;
            // One UPDATE raises lastAccessed to at least @cutoff, with a null value counting as 0,
            // so a later time is never lowered. Rows qualify if they hold an unresolved kind-2
            // message, or share an account with one, or own one, the last two only outside phases
            // 3, 4 and 5.
            touch.CommandText = "update sessions set lastAccessed = max(coalesce(lastAccessed, 0), @cutoff) " +
                "where id in (select dedup.sessionId from (select distinct sessionId from conversationMessages where resolved = 0 and kind = 2) as dedup)";
            touch.CommandText += " or id in (select dedup.id from (select distinct owners.Id as id from conversationMessages as questions join sessions as owners on owners.accountKey = questions.accountKey "
                + "where questions.resolved = 0 and questions.kind = 2 and owners.Phase not in (3, 4, 5)) as dedup)";
            touch.CommandText += " or id in (select dedup.id from (select distinct owners.Id as id from conversationMessages as questions join sessions as owners on owners.id = questions.sessionId "
                + "where questions.resolved = 0 and questions.kind = 2 and owners.Phase not in (3, 4, 5)) as dedup)";
            touch.Parameters.Add(new Microsoft.Data.Sqlite.SqliteParameter("@cutoff", args.Cutoff));
            // The transaction opened before WithOpenConnection is committed here, after the single
            // statement.
            int changed = touch.ExecuteNonQuery();
            transaction.Commit();
            // The list holds one zero per affected row, so three updated sessions give [0, 0, 0];
            // SQLite counts a matched row even when its value does not change.
            return new ContractMessages.IdList([.. new int[changed]]);
        });
    }

    private static async Task<ContractMessages.StoredSessionDto> CreateWorkerAsync(Call call, ContractMessages.CreateWorkerArguments args)
    {
        SessionRow parent = await call.OwnerAsync(args.Parent.Date, $"Parent session {args.Parent.Date} does not exist.")
            .ConfigureAwait(false);
        // Tracked rows are checked for the caller's account before the database query, which
        // matches the id in any account, so a worker added earlier in this call but not saved is
        // also caught.
        if (call.Sessions.Local.Any(row => row.AccountKey == call.Account && row.Id == args.Session.Date) ||
            await call.Sessions.AnyAsync(row => row.Id == args.Session.Date, call.Token).ConfigureAwait(false))
        {
            throw Fail.Concurrency($"Worker {args.Session.Date} already exists.");
        }
        Validate(args.Session, args.Tools, args.Roots);
        SessionRow child = row<SessionRow>(parent.ProjectId, args.Session.Date, args.ProjectRevision, args.Session.Title, args.Session.Model, args.Session.Grants, args.Session.ReadGrants, args.Session.Mode, args.Session.AllowRuntimeBackgroundWork, args.Roots, InitialPhase: args.Session.Phase);
        // The path is the parent's path plus the new id, so parent /a1 and child b2 give /a1/b2.
        child.Path = string.Concat(parent.Path, "/", child.Date);
        call.Add(child);
        parent.Updated = child.Updated;
        // The parent's revision and update time change because it gained a child, which makes
        // stale metadata saves on the parent fail.
        parent.Revision += 1;
        call.Add(ZeroSummary(child));
        // The Started event refers to the child through the navigation property and not its id, so
        // EF links the two in the same save.
        call.Add(new SessionEventRow { Id = NewId(), Session = child, LogId = 0, Kind = (byte)TranscriptKind.Started, Input = i("spawn"), Payload = i($"spawnId={args.SpawnId};revision={parent.ManagedChildrenRevision};cache=snapshot"), Timestamp = child.Updated, Status = (byte)EventStatus.Open });
        await call.SaveAsync().ConfigureAwait(false);
        return (await StoredAsync(call, [child]).ConfigureAwait(false))[0];
    }

    private static async Task<ContractMessages.SessionResult> ReadWorkerAsync(Call call, ContractMessages.IdArguments args)
    {
        // args.Id is matched against the parent's id, so this returns a child of that session;
        // with several children no order is applied, so which one comes back is not fixed.
        SessionRow? child = await call.Sessions.FirstOrDefaultAsync(row =>
            row.AccountKey == call.Account && row.Parent != null && row.Parent.Id == args.Id,
            call.Token).ConfigureAwait(false);
        return new ContractMessages.SessionResult(child == null ? null : (await StoredAsync(call, [child]).ConfigureAwait(false))[0]);
    }

    private static async Task<ContractMessages.SessionList> ListWorkersAsync(Call call, ContractMessages.ListWorkersArguments args)
    {
        IQueryable<SessionRow> query = call.Sessions.AsNoTracking().Where(row => row.AccountKey == call.Account && row.Parent != null);
        // A negative Depth turns off the depth filter; the parent filter applies only when a
        // parent id is given.
        if (args.Depth >= 0)
        {
            query = query.Where(row => row.Depth == args.Depth);
        }
        if (args.ParentSession.Date is { } parentId)
        {
            query = query.Where(row => row.Parent != null && row.Parent.Id == parentId);
        }
        List<SessionRow> rows = await query.OrderByDescending(row => row.LastAccessed).ThenBy(row => row.Path).ToListAsync(call.Token).ConfigureAwait(false);
        return new ContractMessages.SessionList([.. await StoredAsync(call, rows).ConfigureAwait(false)]);
    }

    private static async Task<ContractMessages.UsageResult> ReadUsageAsync(Call call, ContractMessages.OwnerArguments args)
    {
        SessionRow session = await call.OwnerAsync(args.Session.Date, $"Session {args.Session.Date} does not exist.").ConfigureAwait(false);
        return new ContractMessages.UsageResult(await UsageAsync(call, session).ConfigureAwait(false));
    }

    private static async Task<ContractMessages.EnqueuedInput> EnqueueAsync(Call call, ContractMessages.EnqueueArguments args)
    {
        Validate(args);
        // Mode is checked before any lookup, so a bad mode fails without touching the question or
        // the session.
        if (args.Mode != 0 && args.Mode != 1)
        {
            throw Fail.Invalid("BrowserSupervisorQueueMode must be 0 or 1.");
        }
        string? response = null;
        if (args.AttentionId.HasValue)
        {
            ConversationMessageRow question = await AttentionQuery(call.Get<ConversationMessageRow>())
                .FirstOrDefaultAsync(row => row.Id == args.AttentionId.Value, call.Token)
                .ConfigureAwait(false)
                ?? throw Fail.NotFound($"Question {args.AttentionId.Value} is not open.");
            Attention? attention = ConversationJson.FromRow(question);
            if (attention == null) throw Fail.NotFound($"Question {args.AttentionId.Value} is not open.");
            // The ownership check runs only after the question has been found and parsed, so a
            // missing question and one owned elsewhere give different errors.
            if (question.AccountKey != call.Account || question.SessionId != args.Session.Date)
            {
                throw Fail.Concurrency("question session changed");
            }
            if (!attention.Question || attention.Deadline <= 0)
            {
                throw Fail.NotFound($"Question {args.AttentionId.Value} has no deadline.");
            }
            // The default text names the answerer. If the answering session differs from
            // AnswerActor, the text is wrapped, for example "Browser owner supervisor answer
            // forwarded to session T: The browser owner answered the open question." when Text is
            // null.
            string ownerLabel = args.Session.Date == question.AnswerActor
                ? "session"
                : "browser owner";
            response = args.Text ?? $"The {ownerLabel} answered the open question.";
            if (args.Session.Date != question.AnswerActor)
            {
                response = $"Browser owner supervisor answer forwarded to session {question.AnswerActor.ToString()}: {response}";
            }
        }
        SessionRow session = await call.OwnerAsync(args.Session.Date, $"Session {args.Session.Date} does not exist.").ConfigureAwait(false);
        Conversation<SessionRow, ConversationMessageRow> subject = ConversationJson.Wrap(session,
            call.Get<ConversationMessageRow>().Where(row => row.AccountKey == call.Account && row.SessionId == args.Session.Date));
        // A session in a phase up to Artifacts that is currently active is treated as Solving for
        // this check, so its running task loop rejects foreign input.
        if (ConversationJson.RejectForeignSource((ConversationJson.EffectivePhase(session.Phase) <= Phase.Artifacts &&
            ConversationJson.Active(call.Connection, session.Id)) ? Phase.Solving : ConversationJson.EffectivePhase(session.Phase), args.Source))
            throw Fail.Conflict($"Session {args.Session.Date} is active, so browser supervisor input cannot interleave with its task loop.");
        // Inputs are keyed by session and SourceKey: a repeat with the same key returns the
        // already recorded row instead of adding another, and two recorded rows are refused.
        InputDeliveryRow[] existing = await call.Get<InputDeliveryRow>().Where(input => input.OwnerId == args.Session.Date && input.SourceKey == args.SourceKey).ToArrayAsync(call.Token).ConfigureAwait(false);
        if (existing.Length > 1) throw Fail.Concurrency($"Duplicate supervisor input is recorded for session {args.Session.Date}.");
        if (existing.Length == 0)
        {
            // New deliveries take their id from the SQLite session's counter; any other provider
            // throws before a row is created.
            long deliveries = ((call.Provider as SqliteSession.Session)
                ?? throw unexpectedState("QueryWriteSerializer.SqliteSessionContext", call.Context.GetType().FullName, "Session input delivery ordering is currently SQLite-only.")).Unit.Next(call.Connection);
            InputDeliveryRow input = AppendQueuedInput(call, session, RowMap.Entity<InputDeliveryRow>(
                new NotificationId(deliveries),
                new ContractMessages.QueuedInputDto(args.Text, args.Immediate, args.Source, args.CurrentModel, args.Mode, (args.Images ?? []).Select(ClientImage.Convert).ToArray())));
            existing = [input];
        }
        // The save runs even when the input was reused, so other pending changes in the call are
        // written too.
        await call.SaveAsync().ConfigureAwait(false);
        InputDeliveryRow row = existing[0];
        if (response != null)
        {
            // The question is reread after the save and the answer is sent only then; its
            // AnswerState of 1 decides the third argument of the message call.
            ConversationMessageRow resolved = await call.Get<ConversationMessageRow>()
                .Where(prompt => prompt.Id == args.AttentionId!.Value)
                .FirstAsync(call.Token)
                .ConfigureAwait(false);
            await call.client.Message(resolved, response, resolved.AnswerState == 1, call.Token).ConfigureAwait(false);
        }
        return new ContractMessages.EnqueuedInput(RowMap.Dto<ContractMessages.InputPromptDto>(row));
    }

    private static async Task<ContractMessages.QueueSnapshotDto> ReadQueueAsync(Call call, ContractMessages.OwnerArguments args)
    {
        await call.OwnerAsync(args.Session.Date, $"Session {args.Session.Date} does not exist.").ConfigureAwait(false);
        return await QueueAsync(call, args.Session.Date).ConfigureAwait(false);
    }

    private static async Task<ContractMessages.QueueSnapshotDto> QueueAsync(Call call, Guid owner)
    {
        InputDeliveryRow[] rows = await call.Get<InputDeliveryRow>()
            .Where(row => row.OwnerId == owner)
            .ToArrayAsync(call.Token)
            .ConfigureAwait(false);
        PromptQueueRow? queue = await call.Get<PromptQueueRow>()
            .FirstOrDefaultAsync(row => row.OwnerId == owner, call.Token)
            .ConfigureAwait(false);
        // A missing session gives revision 0, because FirstOrDefault on a long returns its
        // default.
        long revision = await call.Sessions
            .Where(row => row.Id == owner)
            .Select(row => row.QueueRevision)
            .FirstOrDefaultAsync(call.Token)
            .ConfigureAwait(false);
        return new ContractMessages.QueueSnapshotDto(revision, [.. rows.Select(row => new ContractMessages.QueueEntryDto(
            row.Id,
            owner,
            row.Sequence,
            row.Status == 0 ? ContractMessages.QueueState.Pending
                : row.Status == 1 ? ContractMessages.QueueState.Running
                : row.Status == 2 ? ContractMessages.QueueState.Completed
                : ContractMessages.QueueState.Cancelled,
            queue?.ClaimToken ?? 0,
            new ContractMessages.BrowserSupervisorParagraphDto(row.Parts[0].Summary.Text, row.Parts[0].Summary is { Kind: var kind } ? (Taldenix.Search.Contracts.BrowserSupervisorParagraphKind)kind : Taldenix.Search.Contracts.BrowserSupervisorParagraphKind.Primary, row.Parts[0].Summary?.MutationId, row.Parts[0].Summary?.MutationSeries),
            new ContractMessages.BrowserSupervisorParagraphDto(row.Parts.Length > 1 ? row.Parts[1].Summary.Text : "", row.Parts.Length > 1 && row.Parts[1].Summary is { Kind: var secondKind } ? (Taldenix.Search.Contracts.BrowserSupervisorParagraphKind)secondKind : Taldenix.Search.Contracts.BrowserSupervisorParagraphKind.Primary, row.Parts.ElementAtOrDefault(1)?.Summary?.MutationId, row.Parts.ElementAtOrDefault(1)?.Summary?.MutationSeries),
            DateTimeOffset.FromUnixTimeMilliseconds(row.Timestamp),
            row.Immediate ? ContractMessages.QueueMode.Next : ContractMessages.QueueMode.Sequential,
            row.Parts.Count(),
            [.. row.Parts
                .Skip(2)
                .Select(RowMap.Dto<ContractMessages.BrowserSupervisorParagraphDto>)]
        ))]);
    }

    private static async Task<ContractMessages.WaitingPromptList> ReadWaitingPromptsAsync(Call call, ContractMessages.OwnerArguments args) =>
        new([.. (await AttentionQuery(call.Get<ConversationMessageRow>().Where(row => row.SessionId == args.Session.Date && row.AccountKey == call.Account))
            .OrderBy(row => row.Deadline ?? long.MaxValue)
            .ToListAsync(call.Token).ConfigureAwait(false))
            .Select(row => ConversationJson.ToWaitingPrompt(row)!)]);

    private static async Task<ContractMessages.InputResult> ReadInputAsync(Call call, ContractMessages.IdArguments args)
    {
        // The row must belong to a session of the caller's account; anything else throws NotFound
        // rather than returning an empty result.
        InputDeliveryRow? row = await call.Get<InputDeliveryRow>().FirstOrDefaultAsync(value => value.Id == args.Id &&
            call.Sessions.Any(session => session.Id == value.OwnerId && session.AccountKey == call.Account), call.Token).ConfigureAwait(false);
        return row == null
            ? throw Fail.NotFound($"Supervisor input {args.Id} does not exist.")
            : new ContractMessages.InputResult(RowMap.Dto<ContractMessages.InputPromptDto>(row));
    }

    private static async Task<ContractMessages.SessionWithProject> ReadSessionAsync(Call call, ContractMessages.IdArguments args)
    {
        SessionRow session = await call.OwnerAsync(args.Id, $"Session {args.Id} does not exist.").ConfigureAwait(false);
        return new ContractMessages.SessionWithProject(
            RowMap.Dto<ContractMessages.ProjectRowDto>(session.Project),
            RowMap.Dto<ContractMessages.SessionRowDto>(session));
    }

    private static async Task<ContractMessages.SessionList> ListActiveSessionsAsync(Call call, ContractMessages.NoArguments none)
    {
        using Microsoft.Data.Sqlite.SqliteTransaction transaction =
            (Microsoft.Data.Sqlite.SqliteTransaction)await call.Connection.BeginTransactionAsync(call.Token)
                .ConfigureAwait(false);
        // A session counts as active when one of its releases names it as ActiveSession.
        List<SessionRow> rows = await call.Sessions.AsNoTracking()
            .Where(row => row.AccountKey == call.Account && row.Releases.Any(release => release.ActiveSession == row))
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        // Clearing the tracker means the raw updates below do not meet tracked copies of these
        // sessions.
        call.Context.ChangeTracker.Clear();
        using (SessionMigrations.SqliteDehydratedRowsScope.UseTransaction(transaction))
        {
            foreach (SessionRow row in rows)
            {
                // Each listed session's model column is written back unchanged, except that a null
                // model is stored as an empty string.
                call.Connection.Execute(
                    "update sessions set model = @model where id = @id",
                    ("model", row.Model ?? ""),
                    ("id", row.Id));
            }
        }
        transaction.Commit();
        return new ContractMessages.SessionList([.. await StoredAsync(call, rows).ConfigureAwait(false)]);
    }

    private static async Task<ContractMessages.SessionList> ListAllSessionsAsync(Call call, ContractMessages.NoArguments none)
    {
        // No account filter applies here: every session in the store is returned, ordered by id.
        List<SessionRow> rows = await call.Sessions.AsNoTracking()
            .OrderBy(row => row.Id)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new ContractMessages.SessionList([.. await StoredAsync(call, rows).ConfigureAwait(false)]);
    }

    private static async Task<ContractMessages.PeerList> ReadPeersAsync(Call call, ContractMessages.ReadPeersArguments args) =>
        new([.. (await PeerQuery(call, args.ExcludedSession.Date).ToListAsync(call.Token).ConfigureAwait(false))
            .Select(row => new ContractMessages.ActivePeerDto(
                new SessionId(row.SessionId),
                row.ProjectId,
                row.Title,
                row.AccountKey,
                row.ReleaseId,
                row.Artifact,
                row.Line,
                row.FunctionRva.IsReadAddress ? checked((long)row.FunctionRva.ReadAddress) : -1,
                row.RiskScore,
                row.Provenance,
                row.OwnedPaths)).ToList()]);

    private static async Task<ContractMessages.SessionList> ListSessionsAsync(Call call, ContractMessages.ListSessionsArguments args)
    {
        // Guid.Empty means all projects; any other id must exist, so an unknown project throws
        // instead of yielding an empty list.
        if (args.ProjectId != Guid.Empty)
            await EnsureExistsAsync<ProjectRow>(call, args.ProjectId, $"Project {args.ProjectId} does not exist.").ConfigureAwait(false);
        IQueryable<SessionRow> query = call.Sessions.AsNoTracking().Where(row => row.AccountKey == call.Account);
        if (args.ProjectId != Guid.Empty) query = query.Where(row => row.ProjectId == args.ProjectId);
        if (args.CommandName is { } started) query = query.Where(row => row.Command == started);
        // A non-empty start list narrows the result to active sessions of args.Command that
        // started at one of the listed times, excluding CommandSession.
        if (args.CommandsStartedAt is { Length: > 0 })
        {
            query = query.Where(row =>
                args.CommandsStartedAt.Contains(row.CommandStart) &&
                row.Command == args.Command &&
                row.Id != args.CommandSession &&
                row.Releases.Any(release => release.ActiveSession == row));
        }

        List<SessionRow> rows = await query
            .OrderByDescending(row => row.LastAccessed)
            .ThenBy(row => row.Path)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new ContractMessages.SessionList([.. await StoredAsync(call, rows).ConfigureAwait(false)]);
    }

    private static async Task<ContractMessages.ProjectList> ListProjectsAsync(Call call, ContractMessages.ListProjectsArguments args) =>
        new(
            await Base<ProjectRow>(call, System.Linq.Expressions.Expression.Constant(args.IncludeArchived)).ToListAsync(call.Token).ConfigureAwait(false),
            await Subset<SessionRow>(call, System.Linq.Expressions.Expression.Constant(args.IncludeArchived), 0, false).ToListAsync(call.Token).ConfigureAwait(false));

    private static async Task<ContractMessages.ProjectRowDto> CreateProjectAsync(Call call, ContractMessages.CreateProjectArguments args)
    {
        ProjectRow project = RowMap.Entity<ProjectRow>(args.Project);
        project.AccountKey = call.Account;
        // TopPositionAsync with Guid.Empty excludes no project when choosing the new project's
        // position.
        project.Position = await TopPositionAsync(call.Projects, Guid.Empty, call.Token).ConfigureAwait(false);
        SessionRow session = RowMap.Entity<SessionRow>(args.Session);
        // Both new rows are stamped with the caller's account and saved, with a zero usage
        // summary, in one save.
        session.AccountKey = call.Account;
        call.Set<ProjectRow>().Add(project);
        call.Set<SessionRow>().Add(session);
        call.Set<UsageSummaryRow>().Add(ZeroSummary(session));
        await call.SaveAsync().ConfigureAwait(false);
        return RowMap.Dto<ContractMessages.ProjectRowDto>(project);
    }

    private static async Task<ContractMessages.StoredSessionDto> CreateSessionAsync(Call call, ContractMessages.CreateSessionArguments args)
    {
        await EnsureExistsAsync<ProjectRow>(call, args.ProjectId, $"Project {args.ProjectId} does not exist.").ConfigureAwait(false);
        Validate(args.Row);
        SessionRow session = RowMap.Entity<SessionRow>(args.Row);
        session.AccountKey = call.Account;
        call.Set<SessionRow>().Add(session);
        call.Set<UsageSummaryRow>().Add(ZeroSummary(session));
        await call.SaveAsync().ConfigureAwait(false);
        return (await StoredAsync(call, [session]).ConfigureAwait(false))[0];
    }

    private static async Task<ContractMessages.ProjectWithSession> SaveProjectAsync(Call call, ContractMessages.SaveArguments<ContractMessages.ProjectRowDto> args)
    {
        ContractMessages.ProjectRowDto project = args.Row;
        ProjectRow row = await Get<ProjectRow>(call, project.Id, $"Project {project.Id} does not exist.").ConfigureAwait(false);
        // The stored revision must equal the caller's copy; on a match only the name changes and
        // the revision always rises by one.
        if (row.Revision != project.Revision) throw Fail.Concurrency("The project metadata changed.");
        row.Name = project.Name;
        row.Revision++;
        await call.SaveAsync().ConfigureAwait(false);
        // The reply is the first stored entry's Session with its Project text replaced by the new
        // name.
        return (await StoredAsync(call, [row]).ConfigureAwait(false))[0].Session with { Project = project.Name };
    }

    private static async Task<ContractMessages.StoredSessionDto> SaveSessionAsync(Call call, ContractMessages.SaveArguments<ContractMessages.SessionRowDto> args)
    {
        ContractMessages.SessionRowDto session = args.Row;
        SessionRow row = await call.OwnerAsync(session.Id, $"Session {session.Id} does not exist.").ConfigureAwait(false);
        if (row.Revision != session.Revision)
        {
            throw Fail.Concurrency("The session metadata changed.");
        }
        // The revision rises only when a listed field differs; Updated alone changing is copied
        // below but does not bump it.
        if (row.Title != session.Title || row.Model != session.Model ||
            row.Grants != session.Grants || row.ReadGrants != session.ReadGrants ||
            row.Mode != session.Mode || row.AllowRuntimeBackgroundWork != session.AllowRuntimeBackgroundWork ||
            row.PrimaryDirectory != session.PrimaryDirectory ||
            row.CreatedWorkspaces != session.CreatedWorkspaces ||
            row.Focus != session.Focus)
        {
            row.Revision++;
        }
        row.Title = session.Title;
        row.Focus = session.Focus;
        row.Updated = session.Updated;
        row.Model = session.Model;
        row.Grants = session.Grants;
        row.ReadGrants = session.ReadGrants;
        row.CreatedWorkspaces = session.CreatedWorkspaces;
        row.Mode = session.Mode;
        row.AllowRuntimeBackgroundWork = session.AllowRuntimeBackgroundWork;
        row.PrimaryDirectory = session.PrimaryDirectory;
        await call.SaveAsync().ConfigureAwait(false);
        return (await StoredAsync(call, [row]).ConfigureAwait(false))[0];
    }

    private static async Task<ContractMessages.StoredSessionDto> SetSessionWorkspaceStateAsync(
        Call call,
        ContractMessages.WorkspaceStateArguments args)
    {
        SessionRow row = await call.OwnerAsync(args.SessionId, $"Session {args.SessionId} does not exist.").ConfigureAwait(false);
        // An unchanged state skips the save and the revision bump; on a change Updated is set in
        // UTC ticks.
        if (row.WorkspaceBlocked != args.Blocked || row.WorkspaceError != args.WorkspaceError)
        {
            row.WorkspaceBlocked = args.Blocked;
            row.WorkspaceError = args.WorkspaceError;
            row.Updated = DateTimeOffset.UtcNow.UtcTicks;
            row.Revision++;
            await call.SaveAsync().ConfigureAwait(false);
        }
        return (await StoredAsync(call, [row]).ConfigureAwait(false))[0];
    }

    private static async Task<ContractMessages.NoResult> SetProjectArchivedAsync(Call call, ContractMessages.OwnerChangeArguments args, bool archived)
    {
        ProjectRow project = await Get<ProjectRow>(call, args.Owner.Date, $"Project {args.Owner.Date} does not exist.").ConfigureAwait(false);
        // The revision is checked even when the archived flag already matches, so a stale caller
        // fails either way.
        if (project.Revision != args.Revision) throw Fail.Concurrency("The project metadata changed.");
        if (project.Archived != archived)
        {
            project.Archived = archived;
            // Archiving parks the project at position -1; restoring puts it at the top position,
            // computed without the project itself.
            if (archived) project.Position = -1; else
            {
                long position = await TopPositionAsync(call.Projects, project.Id, call.Token).ConfigureAwait(false);
                project.Position = position;
            }
            project.Revision++;
            await call.SaveAsync().ConfigureAwait(false);
        }
        return new ContractMessages.NoResult();
    }

    private static async Task<ContractMessages.NoResult> SetSessionArchivedAsync(Call call, ContractMessages.OwnerChangeArguments args, bool archived)
    {
        SessionRow session = await call.OwnerAsync(args.Owner.Date, $"Session {args.Owner.Date} does not exist.").ConfigureAwait(false);
        if (session.Revision != args.Revision) throw Fail.Concurrency("The session metadata changed.");
        if (session.Archived != archived)
        {
            if (archived)
            {
                // Only children and grandchildren are loaded, so archiving is refused when the
                // session or a worker up to two levels down is active.
                List<SessionRow> workers = await call.Sessions.Where(row => row.Parent != null && (row.Parent == session || row.Parent.Parent == session)).ToListAsync(call.Token).ConfigureAwait(false);
                if (call.Get<SessionReleaseRow>().Any(release => release.ActiveSession == session) ||
                    workers.Any(worker => call.Get<SessionReleaseRow>().Any(release => release.ActiveSession == worker))) throw Fail.Conflict("The session root or a worker is active, so it cannot be archived.");
            }
            session.Archived = archived;
            if (archived) { session.Archivedorder = -1; }
            else
            {
                // A restored session goes after the last unarchived one: with others at 0 and 3 it
                // gets 4, and it gets 0 when none remain.
                long position = (await call.Sessions.Where(row => row.Id != session.Id && !row.Archived)
                    .MaxAsync(row => (long?)row.Archivedorder, call.Token).ConfigureAwait(false) ?? -1) + 1;
                session.Archivedorder = position;
            }
            session.Revision++;
            await call.SaveAsync().ConfigureAwait(false);
        }
        return new ContractMessages.NoResult();
    }

    private static async Task<ContractMessages.ReorderResult> ReorderProjectAsync(Call call, ContractMessages.ReorderArguments args)
    {
        // Archived projects are left out and ties on Position are broken by id, so Reorder gets a
        // stable list; an unknown id passes null as the row to move.
        List<ProjectRow> active = await call.Projects.Where(row => !row.Archived).OrderBy(row => row.Position).ThenBy(row => row.Id)
            .ToListAsync(call.Token).ConfigureAwait(false);
        ContractMessages.ReorderResult result = Reorder(active, active.Find(row => row.Id == args.Id), args.Position, row => row.Position, (row, value) => row.Position = value);
        await call.SaveAsync().ConfigureAwait(false);
        return result;
    }

    private static async Task<ContractMessages.ReorderResult> ReorderSessionAsync(Call call, ContractMessages.ReorderArguments args)
    {
        // Sessions are limited to the caller's account and ordered by Archivedorder, the field
        // that Reorder rewrites.
        List<SessionRow> active = await call.Sessions.Where(row => row.AccountKey == call.Account && !row.Archived)
            .OrderBy(row => row.Archivedorder).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        ContractMessages.ReorderResult result = Reorder(active, active.Find(row => row.Id == args.Id), args.Position, row => row.Archivedorder, (row, value) => row.Archivedorder = value);
        await call.SaveAsync().ConfigureAwait(false);
        return result;
    }

    private static async Task<ContractMessages.LifecycleDto> ReadSessionLifecycleAsync(Call call, ContractMessages.OwnerArguments args)
    {
        SessionRow session = await call.OwnerAsync(args.Session.Date, $"Session {args.Session.Date} does not exist.").ConfigureAwait(false);
        // Ownership is checked through OwnerAsync before the lifecycle is read synchronously from
        // the connection.
        return Lifecycle(call.Connection, session);
    }
}
