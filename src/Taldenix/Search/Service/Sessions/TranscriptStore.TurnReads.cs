/*
 * Reads turn windows from a session's active history path: each reader finds the path head, walks
 * from it with WalkAsync and hands the rows and head to WindowAsync, which still runs when a
 * missing head leaves the list empty. OnAnchoredPathAsync tests path membership from position
 * anchors plus walked spans cached in a caller-owned dictionary.
 */
using System.Data.Common;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// Transcript extraction for a session's active path.
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>The most recent turns of the active path, up to the requested limit.</summary>
    private static async Task<TurnWindow> ReadRecentTurnsAsync(Call call, TurnWindowArguments args)
    {
        PathHead? head = await HeadAsync(call, args.OwnerId).ConfigureAwait(false);

        // A null head means there is no active path, so nothing is walked.
        List<HistoryNodeRow> rows = head is null
            ? new List<HistoryNodeRow>()
            : await WalkAsync(call, head, head.Id, args.Limit, 0).ConfigureAwait(false);

        return await WindowAsync(call, args.OwnerId, rows, head).ConfigureAwait(false);
    }

    /// <summary>Turns starting at the requested sequence of the active path.</summary>
    private static async Task<TurnWindow> ReadTurnsFromAsync(Call call, TurnWindowArguments args)
    {
        PathHead? head = await HeadAsync(call, args.OwnerId).ConfigureAwait(false);

        // Unlike the recent read, the count is unbounded and the walk starts at the requested
        // sequence.
        List<HistoryNodeRow> rows = head is null
            ? new List<HistoryNodeRow>()
            : await WalkAsync(call, head, head.Id, int.MaxValue, args.FromSequence).ConfigureAwait(false);

        return await WindowAsync(call, args.OwnerId, rows, head).ConfigureAwait(false);
    }

    /// <summary>
    /// Explicit anchors decide their own positions; other positions are checked against the
    /// walked span of their 256-node residue, which is cached per residue.
    /// </summary>
    private static async Task<bool> OnAnchoredPathAsync(
        Call call,
        PathHead head,
        Dictionary<int, Guid> anchors,
        Dictionary<int, HashSet<Guid>> spans,
        HistoryNodeRow candidate)
    {
        // Positions below the head's floor are off the path before any anchor is checked.
        if (candidate.Position < head.Floor)
            return false;

        // An anchor at this exact position decides alone: only its own id matches.
        if (anchors.TryGetValue(candidate.Position, out Guid exact))
            return exact == candidate.Id;

        // Block start for the position: 300 gives (299/256)*256 = 256, and 256 gives 0, so
        // positions 1 to 256 share residue 0.
        int residue = ((candidate.Position - 1) / 256) * 256;

        // The candidate must carry the anchor at its block start as its own Anchor.
        if (!anchors.TryGetValue(residue, out Guid first) ||
            candidate.Anchor is not { } owner ||
            owner != first)
        {
            return false;
        }

        if (!spans.TryGetValue(residue, out HashSet<Guid>? span))
        {
            // The span stops at the next block start or the head, whichever is lower: residue 256
            // with the head at 400 walks 144 nodes from the head, starting at 257.
            int end = Math.Min(residue + 256, head.Position);
            Guid within = end == head.Position ? head.Id : anchors[end];

            span = (await WalkAsync(call, head, within, end - residue, residue + 1).ConfigureAwait(false))
               .Select(row => row.Id).ToHashSet();

            // Cached so later candidates in the same block skip the walk.
            spans.Add(residue, span);
        }

        return span.Contains(candidate.Id);
    }

    private static SessionFailure Broken(Guid head) =>
        Fail.Damaged($"The history path from node {head:D} is broken.");

    private static async Task<TurnWindow> ReadTurnsAsync(Call call, OwnerArguments args)
    {
        var head = await HeadAsync(call, args.OwnerId);
        var walk = head is null ? [] : await WalkAsync(call, head, head.Id, int.MaxValue, 0);
        return await WindowAsync(call, args.OwnerId, walk, head);
    }
}
