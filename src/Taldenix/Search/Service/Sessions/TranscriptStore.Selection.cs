/*
 * Reads a conversation's context selection and a context delta's chain without tracking changes.
 * SelectionAsync pairs the conversation's selection revision with the state of its current
 * context, if one is set. ChainAsync pairs a delta row with its entries' message indexes and
 * payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public static async Task<ContextSelectionDto> SelectionAsync(OwnerArguments args, Call call)
    {
        // A missing conversation throws a not-found error.
        var row = await call.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.OwnerId, call.Token).ConfigureAwait(false)
                  ?? throw Fail.NotFound($"Conversation {args.OwnerId} does not exist.");
        ContextStateDto? state = null;
        if (row.CurrentContextId is { } id)
        {
            // SingleAsync throws unless exactly one context has this id and belongs to the same
            // conversation.
            var context = await call.Set<ExecutionContextRow>().AsNoTracking()
                .SingleAsync(context => context.Id == id && context.OwnerId == args.OwnerId, call.Token)
                .ConfigureAwait(false);
            state = await StateAsync(call, context, Array.Empty<Guid>()).ConfigureAwait(false);
        }

        // The state stays null when the conversation has no current context.
        return new ContextSelectionDto(row.ContextSelectionRevision, state);
    }

    public static async Task<ContextChainDto> ChainAsync(Guid deltaId, Call call)
    {
        // A missing delta throws a damaged error, not a not-found error.
        var delta = await call.Set<ContextDeltaRow>().AsNoTracking().SingleOrDefaultAsync(row => row.Id == deltaId, call.Token).ConfigureAwait(false)
                    ?? throw Fail.Damaged($"Context delta {deltaId:D} is damaged.");
        // When EntriesOffset is null the chain read is skipped, so both arrays come back empty.
        List<(int MessageIndex, byte[] Payload)> entries = delta.EntriesOffset is null ? new List<(int MessageIndex, byte[] Payload)>() : await ReadChainAsync(call, deltaId, ChainDataQuery).ConfigureAwait(false);
        // The entries are split into parallel arrays in the same order, so index i of one matches
        // index i of the other.
        return new ContextChainDto(RowMap.Dto<ContextDeltaRowDto>(delta), entries.Select(entry => entry.MessageIndex).ToArray(), entries.Select(entry => entry.Payload).ToArray());
    }
}
