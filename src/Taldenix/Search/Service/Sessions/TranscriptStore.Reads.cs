using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The transcript page, the model context and the path's responses: ReadTranscriptAsync and
/// PathResponsesAsync written from their callers, LoadPageAsync moved here from
/// TranscriptStore.QueueAndResponseRows.cs and ModelContextAsync from TranscriptStore.NativeCheckpointSaving.cs (pieces of another
/// version).
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>
    /// One page of the owner's visible history: a page by tool reads the tool's turns on the
    /// anchored path, any other page walks the path from its cursor. Each node comes with its
    /// response and message, its tool result and payload, its previews and the state of the
    /// questions its runs asked.
    /// </summary>
    private static async Task<TranscriptRows> ReadTranscriptAsync(Call call, TranscriptArguments args)
    {
        await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        PathHead? head = await HeadAsync(call, args.OwnerId).ConfigureAwait(false);
        (List<HistoryNodeRow> rows, long? next) = head is null ? ([], null)
            : args.Page.ToolId is { } tool
                ? await call.Store.LoadAnchoredTranscriptPageAsync(call, head, tool, args.ToolFeature, args.Page).ConfigureAwait(false)
                : await LoadPageAsync(call, head, args.Page).ConfigureAwait(false);
        TurnWindow window = await WindowAsync(call, args.OwnerId, rows, head).ConfigureAwait(false);
        Guid[] responseIds = [.. rows.Where(row => row.ResponseId != null).Select(row => row.ResponseId!.Value)];
        List<ModelResponseRow> responses = await call.Set<ModelResponseRow>().AsNoTracking()
            .Where(row => responseIds.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false);
        Guid[] messageIds = [.. responses.Select(row => row.MessageId)];
        List<ChatMessageRow> messages = await call.Set<ChatMessageRow>().AsNoTracking()
            .Where(row => messageIds.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false);
        return new TranscriptRows(window.Nodes, next, RowMap.Dtos<ModelResponseRowDto>(responses), RowMap.Dtos<ChatMessageRowDto>(messages),
            window.Results, window.Payloads, window.Previews, window.HumanQuestions, window.PeerQuestions);
    }

    private static async Task<(List<HistoryNodeRow> Page, long? NextSequence)> LoadPageAsync(Call call, PathHead head, TranscriptPageDto page)
    {
        if (page.NewestFirst)
        {
            // With no BeforeSequence this is head.Position; with BeforeSequence 10 and Position 20
            // it is 9. The Math.Min caps a cursor past the tip at the tip.
            long newest = Math.Min((page.BeforeSequence ?? head.Position + 1) - 1, head.Position);
            // A start below zero or below the floor means nothing newer than the floor is left, so
            // an empty page with no cursor ends the backward paging.
            if (newest < 0 || newest < head.Floor)
            {
                return (new List<HistoryNodeRow>(), null);
            }

            var top = await AncestorAtAsync(call, head, (int)newest).ConfigureAwait(false)
                ?? throw Broken(head.Id);
            var walked = await WalkAsync(call, head, top.Id, page.Limit, 0).ConfigureAwait(false);
            walked.Reverse();
            // The next cursor is the position of the last element after the reverse. It is null
            // once the page reaches the floor, so the caller stops paging.
            return (walked, walked.Count > 0 && walked[^1].Position > head.Floor ? walked[^1].Position : null);
        }

        // An AfterSequence of 4 with floor 2 gives 5. With no AfterSequence this gives max(0,
        // floor), so rows below the floor are never returned.
        long oldest = Math.Max((page.AfterSequence ?? -1) + 1, head.Floor);
        if (oldest > head.Position)
        {
            return (new List<HistoryNodeRow>(), null);
        }

        // Oldest 5, limit 10 and Position 12 give last 12, so the walk takes 12 - 5 + 1 = 8 nodes.
        int last = (int)Math.Min(oldest + page.Limit - 1, head.Position);
        var bottom = await AncestorAtAsync(call, head, last).ConfigureAwait(false)
            ?? throw Broken(head.Id);
        var nodes = await WalkAsync(call, head, bottom.Id, last - (int)oldest + 1, (int)oldest).ConfigureAwait(false);
        // The cursor is only set while rows remain above this page, and the caller resumes with
        // AfterSequence = last.
        return (nodes, last < head.Position ? last : null);
    }

    /// <summary>
    /// Returns an empty result (null state, null current context, no responses) when the context is
    /// missing or belongs to another owner, so callers cannot tell the two cases apart.
    /// </summary>
    public async Task<ModelContextRows> ModelContextAsync(Call call, OwnerContextArguments args)
    {
        var chain = await Contexts(call).AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.ContextId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false);
        if (chain is null)
            return new ModelContextRows(null, null, Array.Empty<ModelResponseRowDto>());
        // SingleAsync throws if no session row exists for the owner, so an owned context without
        // an owner session is treated as an error.
        var currentContextId = await call.Sessions.Where(principal => principal.Id == args.OwnerId).Select(principal => principal.CurrentContextId).SingleAsync(call.Token).ConfigureAwait(false);
        var responses = await PathResponsesAsync(call, args.OwnerId, args.ContextId).ConfigureAwait(false);
        return new ModelContextRows(await StateAsync(call, chain, Array.Empty<Guid>()).ConfigureAwait(false), currentContextId, responses.Responses);
    }

    /// <summary>
    /// The owner's responses in one execution context (the current one when none is named), each
    /// with its message, oldest first by the position of the turn that holds it.
    /// </summary>
    private static async Task<ResponseRows> PathResponsesAsync(Call call, Guid owner, Guid? contextId)
    {
        Guid? context = contextId ?? await call.Sessions.Where(row => row.Id == owner).Select(row => row.CurrentContextId)
            .SingleAsync(call.Token).ConfigureAwait(false);
        var rows = await call.Set<ModelResponseRow>().AsNoTracking().Where(row => row.OriginId == owner && row.ExecutionContextId == context)
            .Join(call.Set<ChatMessageRow>().AsNoTracking(), response => response.MessageId, message => message.Id,
                (response, message) => new { Response = response, Message = message })
            .OrderBy(row => call.Set<HistoryNodeRow>().Where(node => node.ResponseId == row.Response.Id).Select(node => node.Position).FirstOrDefault())
            .ToListAsync(call.Token).ConfigureAwait(false);
        return new ResponseRows(RowMap.Dtos<ModelResponseRowDto>(rows.Select(row => row.Response)),
            RowMap.Dtos<ChatMessageRowDto>(rows.Select(row => row.Message)));
    }

}
