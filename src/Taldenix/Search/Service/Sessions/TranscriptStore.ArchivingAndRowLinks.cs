/*
 * Toggles a session's archived flag and links transcript rows to their owners.
 * ApplyOwnerChangeAsync loads the session, bumps its revision, repositions it among its project's
 * sessions, saves, then applies any decided changes. LinkRowAsync switches on row type: node rows
 * only flag the index, while preview link rows look up the owning origin or worker, grant the
 * preview to it and save.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    /// <summary>Archive/unarchive toggles, idempotent.</summary>
    public static async Task<NoResult> ApplyOwnerChangeAsync(OwnerChangeArguments args, Call call, bool archived)
    {
        var session = await call.Sessions.FirstOrDefaultAsync(row => row.Id == args.Id, call.Token)
            .ConfigureAwait(false);
        // Returns early when the session is missing or already in the requested state, so repeated
        // calls leave revision and position untouched.
        if (session is null || session.Archived == archived) return new NoResult();

        session.Archived = archived;
        session.Revision++;
        var project = session.ProjectId;
        // Only sessions sharing this project are considered, and this session's own id is passed
        // along with them.
        session.Position = await TopPositionAsync(call.Sessions.Where(sibling =>
                sibling.ProjectId == project), args.Id, call.Token)
            .ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);

        // Decided changes run only after the save, and only when present.
        if (args.Decided is { } changes) await ApplyChangesAsync(call, changes).ConfigureAwait(false);
        return new NoResult();
    }

    /// <summary>
    /// Links a row a session document carries: preview links are granted
    /// to the origin of their history node or to the worker of their turn.
    /// </summary>
    public static async Task LinkRowAsync(TranscriptRowDto row, Call call)
    {
        switch (row)
        {
            case HistoryNodeRowDto:
                call.IndexChanged = true;
                break;
            case HistoryPreviewLinkRowDto link:
            {
                var origin = await call.Set<HistoryNodeRow>()
                    .Where(node => node.Id == link.NodeId)
                    .Select(node => node.OriginId)
                    .SingleAsync(call.Token).ConfigureAwait(false);
                await GrantLinksAsync(call, origin, [link.PreviewId]).ConfigureAwait(false);
                await call.SaveAsync().ConfigureAwait(false);
                call.IndexChanged = true;
                break;
            }
            case WorkerTurnPreviewLinkRowDto link:
            {
                var worker = await call.Set<WorkerTurnRow>()
                    .Where(turn => turn.ResponseId == link.ResponseId)
                    .Select(turn => turn.WorkerId)
                    .SingleAsync(call.Token).ConfigureAwait(false);
                await GrantLinksAsync(call, worker, [link.PreviewId]).ConfigureAwait(false);
                await call.SaveAsync().ConfigureAwait(false);
                // This case leaves IndexChanged as it was.
                break;
            }
        }
    }
}
