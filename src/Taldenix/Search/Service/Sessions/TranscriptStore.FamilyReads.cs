using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The reads a Memory session transaction runs before it writes (sessions.read.queue, .worker,
/// .human and .conversation), written for this entity model from the rows their callers look up;
/// the family reads of TranscriptStore.cs are of another version. Each answers the calling
/// account's rows only.
/// </summary>
internal sealed partial class TranscriptStore
{
    private const int OpenQuestion = 0;

    /// <summary>
    /// The named sessions with their projects, the sessions that started them (and their projects),
    /// and their background turns: what a transaction needs to tell whether an owner is available.
    /// </summary>
    private static async Task<List<TranscriptRowDto>> OwnerRowsAsync(Call call, IReadOnlyCollection<Guid> ids)
    {
        List<SessionRow> sessions = await call.Sessions.AsNoTracking().Where(row => ids.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] origins = [.. sessions.Where(row => row.OriginatingSessionId is { } origin && !ids.Contains(origin))
            .Select(row => row.OriginatingSessionId!.Value).Distinct()];
        if (origins.Length > 0)
            sessions.AddRange(await call.Sessions.AsNoTracking().Where(row => origins.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false));
        Guid[] projects = [.. sessions.Select(row => row.ProjectId).Distinct()];
        Guid[] found = [.. sessions.Select(row => row.Id)];
        var rows = new List<TranscriptRowDto>(RowMap.Dtos<SessionRowDto>(sessions));
        rows.AddRange(RowMap.Dtos<ProjectRowDto>(await call.Projects.AsNoTracking().Where(row => projects.Contains(row.Id))
            .ToListAsync(call.Token).ConfigureAwait(false)));
        rows.AddRange(RowMap.Dtos<WorkerTurnRowDto>(await call.Set<WorkerTurnRow>().AsNoTracking().Where(row => found.Contains(row.WorkerId))
            .OrderBy(row => row.Number).ToListAsync(call.Token).ConfigureAwait(false)));
        return rows;
    }

    /// <summary>
    /// The owners' queues: each owner, its inputs with their attachments, its queued prompts and the
    /// conversation messages it sent. No owner list reads every owner of the account.
    /// </summary>
    private static async Task<SessionRowSet> ReadQueueRowsAsync(Call call, QueueReadArguments args)
    {
        Guid[] owners = args.OwnerIds is { } named ? [.. named]
            : await call.Sessions.Select(row => row.Id).ToArrayAsync(call.Token).ConfigureAwait(false);
        List<TranscriptRowDto> rows = await OwnerRowsAsync(call, owners).ConfigureAwait(false);
        // Only owners of this account have rows read for them.
        Guid[] held = [.. rows.OfType<SessionRowDto>().Select(row => row.Id).Where(owners.Contains)];
        List<InputDeliveryRow> inputs = await call.Set<InputDeliveryRow>().AsNoTracking().Where(row => held.Contains(row.OwnerId))
            .ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] inputIds = [.. inputs.Select(row => row.Id)];
        rows.AddRange(RowMap.Dtos<InputDeliveryRowDto>(inputs));
        rows.AddRange(RowMap.Dtos<InputAttachmentRowDto>(await call.Set<InputAttachmentRow>().AsNoTracking()
            .Where(row => inputIds.Contains(row.InputId)).ToListAsync(call.Token).ConfigureAwait(false)));
        rows.AddRange(RowMap.Dtos<PromptQueueRowDto>(await call.Set<PromptQueueRow>().AsNoTracking()
            .Where(row => held.Contains(row.OwnerId)).OrderBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false)));
        rows.AddRange(RowMap.Dtos<ConversationMessageRowDto>(await call.Set<ConversationMessageRow>().AsNoTracking()
            .Where(row => held.Contains(row.SenderId)).ToListAsync(call.Token).ConfigureAwait(false)));
        return new SessionRowSet(rows);
    }

    /// <summary>The worker with its turns and the session that started it.</summary>
    private static async Task<SessionRowSet> ReadWorkerRowsAsync(Call call, WorkerReadArguments args) =>
        new(await OwnerRowsAsync(call, [args.WorkerId]).ConfigureAwait(false));

    /// <summary>
    /// The ask-human questions of one session (or the one question named) with their sessions, and
    /// the conversation message a new question escalates.
    /// </summary>
    private static async Task<SessionRowSet> ReadHumanRowsAsync(Call call, HumanReadArguments args)
    {
        IQueryable<HumanQuestionRow> questions = call.Set<HumanQuestionRow>().AsNoTracking()
            .Where(row => call.Sessions.Any(session => session.Id == row.SessionId));
        questions = args.QuestionId is { } id ? questions.Where(row => row.Id == id) : questions.Where(row => row.SessionId == args.SessionId);
        List<HumanQuestionRow> found = await questions.ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] sessions = [.. found.Select(row => row.SessionId).Append(args.SessionId ?? Guid.Empty).Distinct()];
        List<TranscriptRowDto> rows = await OwnerRowsAsync(call, sessions).ConfigureAwait(false);
        rows.AddRange(RowMap.Dtos<HumanQuestionRowDto>(found));
        if (args.RelatedQuestionId is { } related)
            rows.AddRange(RowMap.Dtos<ConversationMessageRowDto>(await Messages(call).Where(row => row.Id == related)
                .ToListAsync(call.Token).ConfigureAwait(false)));
        return new SessionRowSet(rows);
    }

    /// <summary>
    /// Conversation messages: the question named, the open questions due by the given time, or the
    /// messages the participants sent or received, with the owners named and the messages' own
    /// senders and recipients.
    /// </summary>
    private static async Task<SessionRowSet> ReadConversationRowsAsync(Call call, ConversationReadArguments args)
    {
        IQueryable<ConversationMessageRow> messages = Messages(call);
        Guid[] participants = [.. args.ParticipantIds ?? []];
        messages = args.QuestionId is { } id ? messages.Where(row => row.Id == id)
            : args.DueTicks is { } due ? messages.Where(row => row.QuestionState == OpenQuestion && row.Deadline <= due)
            : messages.Where(row => participants.Contains(row.SenderId) || participants.Contains(row.RecipientId));
        List<ConversationMessageRow> found = await messages.ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] owners = [.. (args.OwnerIds ?? []).Concat(found.Select(row => row.SenderId)).Concat(found.Select(row => row.RecipientId)).Distinct()];
        List<TranscriptRowDto> rows = await OwnerRowsAsync(call, owners).ConfigureAwait(false);
        rows.AddRange(RowMap.Dtos<ConversationMessageRowDto>(found));
        return new SessionRowSet(rows);
    }

    /// <summary>The messages a session of the calling account sent or received.</summary>
    private static IQueryable<ConversationMessageRow> Messages(Call call) => call.Set<ConversationMessageRow>().AsNoTracking()
        .Where(row => call.Sessions.Any(session => session.Id == row.SenderId || session.Id == row.RecipientId));
}
