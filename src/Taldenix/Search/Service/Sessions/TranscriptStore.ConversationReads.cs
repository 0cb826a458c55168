/*
 * Reads conversation sessions, their messages and execution contexts through the Call's data sets,
 * passing its cancellation token to each query. Sessions are filtered and ordered, then each row
 * goes through a visibility check before its update stamp is rewritten. Message reads match the
 * owner as sender or recipient and order by creation time, then id. The execution context read
 * resolves the session first, because the context id comes from it.
 */
using System.Linq.Expressions;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Q = Taldenix.Search.Service.Storage.Queries.Queryable;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<SessionRowSet> SessionsAsync(ConversationReadArguments args, Call call)
    {
        // Newest update first; ties fall back to Created, then Id, so the order is deterministic.
        var rows = await Q.StateAndDeleted(call.Sessions, args).OrderByDescending(row => row.UpdatedOpaque).ThenBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        var values = new List<TranscriptRowDto>();
        foreach (var row in rows)
        {
            var dto = RowMap.Dto<SessionRowDto>(row);
            // Rows for which HideVisibleCoreId returns true are dropped. The check is awaited once
            // per row, so cost grows with the row count.
            if (!await CoreRows.HideVisibleCoreId(call, row.Id, args.State, args.OnlyDeleted, args.IncludeDeleted, FilterRow.Alias(SessionRowMembers.Id()), FilterRow.Alias(TranscriptRowMembers.RowType), FilterRow.Alias(TranscriptRowMembers.Created), FilterRow.Alias(TranscriptRowMembers.Updated), dto.Updated).ConfigureAwait(false))
            {
                // Rewritten only after the check, which still received the stored Updated value.
                dto.Updated = call.Opaque.CreatedOpaqueCore((AppOpaqueTime)dto.Updated);
                values.Add(RowMap.Row((SessionRowDto)dto));
            }
        }

        return new SessionRowSet(values);
    }

    public async Task<ConversationContextRows> ContextAsync(OwnerArguments args, Call call)
    {
        // Looked up by id alone; a missing session raises an invalid failure rather than returning
        // empty rows.
        var session = await call.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.OwnerId, call.Token).ConfigureAwait(false);
        if (session is null)
        {
            throw Fail.Invalid("The conversation session does not exist.");
        }
        // Keeps only messages with QuestionState 0.
        var messages = await call.Set<ConversationMessageRow>().AsNoTracking().Where(row => row.QuestionState == 0 && (row.SenderId == args.OwnerId || row.RecipientId == args.OwnerId)).OrderBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        return new ConversationContextRows(RowMap.Dto<SessionRowDto>(session), RowMap.Dtos<ConversationMessageRowDto>(messages));
    }

    public async Task<MessageList> MessagesAsync(OwnerArguments args, Call call)
    {
        // Goes through AccountMessages and keeps only Kind 1 rows.
        var rows = await AccountMessages(call).AsNoTracking().Where(row => row.Kind == 1 && (row.SenderId == args.OwnerId || row.RecipientId == args.OwnerId)).OrderBy(row => row.Created).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false); return new MessageList(RowMap.Dtos<ConversationMessageRowDto>(rows));
    }

    public async Task<MessageResult> MessageAsync(IdArguments args, Call call)
    {
        var row = await Q.AccountSingle<ConversationMessageRow>(AccountMessages(call), args.OwnerId, row => row.Id == args.Id).ConfigureAwait(false); return new MessageResult(RowMap.Dto<ConversationMessageRowDto>(row));
    }

    public async Task<ContextSelectionDto?> ExecutionContextAsync(OwnerArguments args, Call call)
    {
        var session = await Q.AccountSingle<SessionRow>(call.Sessions, args.OwnerId, row => row.Id == args.SessionId).ConfigureAwait(false);
        // Depends on the session's ContextId, so the session must be read first.
        var context = await Q.AccountSingle<ExecutionContextRow>(call.Set<ExecutionContextRow>(), args.OwnerId, row => row.Id == session!.ContextId).ConfigureAwait(false);
        // Runtime state is fetched separately and paired with the stored context.
        var state = await call.Runtime.ExecutionContextStateAsync(args.OwnerId, session!.ContextId).ConfigureAwait(false);
        return new ContextSelectionDto(RowMap.Dto<ExecutionContextRowDto>(context!), state);
    }
}
