/*
 * Collects the rows a fork needs from its source session: the session's own rows, the checkpoints,
 * fork boundary or replacement named by the arguments, and every execution context they reach,
 * each with its latest checkpoints, replacements whose State is 0 and other sessions on it. It
 * resolves the baseline session first, from a session id or from a replacement's context owner,
 * and returns an empty result when none is found. Each delta id seen along the way adds its
 * context chain once. It ends by testing where the target history node and a prefix node lie
 * relative to the head's path.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    /// <summary>
    /// The result holds the collected rows, the gathered chains, the base-path and target-path
    /// flags, and the head id.
    /// </summary>
    private static async Task<ForkSourceRows> ForkSourcesAsync(Call call, ForkSourceReadArguments args)
    {
        var rows = new List<TranscriptRowDto>();
        var chains = new Dictionary<Guid, ContextChainDto>();

        Guid? baseline;
        // A session id takes precedence; the replacement id is used for the baseline only when no
        // session id is given.
        if (args.SessionId is { } sessionId) baseline = sessionId;
        else if (args.ReplacementId is { } named)
        {
            // The baseline becomes the owner of the execution context that the named replacement
            // belongs to.
            baseline = await call.Set<ContextReplacementRow>().AsNoTracking()
                .Where(row => row.Id == named)
                .Join(call.Set<ExecutionContextRow>(), static row => row.ExecutionContextId,
                    static context => context.Id, static (_, context) => context.OwnerId)
                .SingleOrDefaultAsync(call.Token).ConfigureAwait(false);
        }
        else baseline = null;

        var session = baseline is { } id
            ? (await call.SessionsAsync([id])
                .ConfigureAwait(false)).SingleOrDefault()
            : null;
        // Without a session nothing else is read, so both flags are false and no head id is
        // returned.
        if (session is null)
            return new(rows, [], false, false, null);

        rows.AddRange(await OwnerRowsAsync(call, [session.Id]).ConfigureAwait(false));
        var contextIds = new HashSet<Guid>();
        Guid? sourceContext = null;
        // The one checkpoint id is tried against three tables: plain checkpoints, native
        // checkpoints and fork boundaries. Each table that matches adds its own rows, so more than
        // one can contribute.
        if (args.CheckpointId is { } checkpointId)
        {
            var checkpoint = await call.Set<ContextCheckpointRow>().AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == checkpointId, call.Token).ConfigureAwait(false);
            if (checkpoint is not null)
            {
                rows.Add(RowMap.Dto<ContextCheckpointRowDto>(checkpoint));
                contextIds.Add(checkpoint.ExecutionContextId);
                await AddContextDeltaJsonAsync(call, chains, checkpoint.ContextDeltaId).ConfigureAwait(false);
            }
            var nativeCheckpoint = await call.Set<NativeContextCheckpointRow>().AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == checkpointId, call.Token).ConfigureAwait(false);
            if (nativeCheckpoint is not null)
            {
                rows.Add(RowMap.Dto<NativeContextCheckpointRowDto>(nativeCheckpoint));
                contextIds.Add(nativeCheckpoint.ExecutionContextId);
                await AddContextDeltaJsonAsync(call, chains, nativeCheckpoint.ContextDeltaId).ConfigureAwait(false);
            }
            var boundary = await call.Set<ForkBoundaryRow>().AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == checkpointId, call.Token).ConfigureAwait(false);
            if (boundary is not null)
            {
                rows.Add(RowMap.Dto<ForkBoundaryRowDto>(boundary));
                // The boundary's source context is only added later as a bare context row; it is
                // not expanded like the entries in contextIds.
                sourceContext = boundary.SourceContextId;
                await AddContextDeltaJsonAsync(call, chains, boundary.ContextDeltaId).ConfigureAwait(false);
                // The history node tied to this boundary can later serve as the default target
                // when no turn id is given.
                var boundaryNode = await call.Set<HistoryNodeRow>().AsNoTracking()
                    .SingleOrDefaultAsync(row => row.BoundaryId == boundary.Id, call.Token).ConfigureAwait(false);
                if (boundaryNode is not null)
                    rows.Add(RowMap.Dto<HistoryNodeRowDto>(boundaryNode));
            }
        }

        if (args.ReplacementId is { } replacementId &&
            await call.Set<ContextReplacementRow>().AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == replacementId, call.Token).ConfigureAwait(false) is
                { } replacement)
        {
            rows.Add(RowMap.Dto<ContextReplacementRowDto>(replacement));
            contextIds.Add(replacement.ExecutionContextId);
            // Both the original and the accepted checkpoint come back from one query, and each
            // adds its row and its delta chain.
            var checkpoints = await call.Set<ContextCheckpointRow>().AsNoTracking()
                .Where(row => row.Id == replacement.OriginalCheckpointId ||
                    row.Id == replacement.AcceptedCheckpointId)
                .ToListAsync(call.Token).ConfigureAwait(false);
            foreach (var checkpoint in checkpoints)
            {
                rows.Add(RowMap.Dto<ContextCheckpointRowDto>(checkpoint));
                await AddContextDeltaJsonAsync(call, chains, checkpoint.ContextDeltaId).ConfigureAwait(false);
            }
        }

        if (args.ContextId is { } contextId)
            contextIds.Add(contextId);

        // The set makes a context reached from several sources (checkpoint, replacement, explicit
        // id) get expanded only once.
        foreach (var expandedId in contextIds)
        {
            var context = await Contexts(call).AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == expandedId, call.Token).ConfigureAwait(false);
            if (context is null) continue;
            rows.Add(RowMap.Dto<ExecutionContextRowDto>(context));
            var checkpoint = await LatestCheckpointAsync(call, context.Id).ConfigureAwait(false);
            if (checkpoint is not null) rows.Add(RowMap.Dto<ContextCheckpointRowDto>(checkpoint));
            var nativeCheckpoint = await LatestNativeCheckpointAsync(call, context.Id).ConfigureAwait(false);
            if (nativeCheckpoint is not null) rows.Add(RowMap.Dto<NativeContextCheckpointRowDto>(nativeCheckpoint));
            rows.AddRange(RowMap.Dtos<ContextReplacementRowDto>(await call.Set<ContextReplacementRow>().AsNoTracking()
                .Where(row => row.ExecutionContextId == context.Id && row.State == 0)
                .ToListAsync(call.Token).ConfigureAwait(false)));
            // The baseline session is excluded because its rows were already added through
            // OwnerRowsAsync.
            rows.AddRange(RowMap.Dtos<SessionRowDto>(await call.Sessions.AsNoTracking()
                .Where(row => row.CurrentContextId == context.Id && row.Id != session.Id)
                .ToListAsync(call.Token).ConfigureAwait(false)));
        }
        // Adds the boundary's source context only when the loop above did not already add it, so
        // its context row is not repeated.
        if (sourceContext.HasValue && !contextIds.Contains(sourceContext.Value) &&
            await Contexts(call).AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == sourceContext.Value, call.Token).ConfigureAwait(false) is
                { } sourceContextRow)
            rows.Add(RowMap.Dto<ExecutionContextRowDto>(sourceContextRow));

        var head = await HeadAsync(call, session.Id).ConfigureAwait(false);
        bool basePath = false, targetPath = false;
        HistoryNodeRow? target = null;
        // An explicit turn id picks the target; otherwise the first history node row collected so
        // far is used, such as the boundary's node.
        if (args.TurnId is { } turnId)
        {
            target = await call.Set<HistoryNodeRow>().AsNoTracking()
                .SingleOrDefaultAsync(row => row.Id == turnId, call.Token).ConfigureAwait(false);
        }
        else
        {
            var node = rows.OfType<HistoryNodeRowDto>().FirstOrDefault();
            target = node is not null ? RowMap.Entity<HistoryNodeRow>(node) : null;
        }
        if (target is not null)
        {
            // A node found through the fallback is already in rows, so only a target fetched by
            // turn id is added here.
            if (args.TurnId is not null)
                rows.Add(RowMap.Dto<HistoryNodeRowDto>(target));
            basePath = await OnPathAsync(call, head, target).ConfigureAwait(false);
            if (args.PrefixNodeId is { } prefixId)
            {
                var prefix = await call.Set<HistoryNodeRow>().AsNoTracking()
                    .SingleOrDefaultAsync(row => row.Id == prefixId, call.Token).ConfigureAwait(false);
                if (prefix is not null)
                    targetPath = await OnPathAsync(call, target.ParentId is { } parent ?
                        new PathHead(parent, target.Position - 1, 0) : null, prefix).ConfigureAwait(false);
            }
        }

        // The head id is null when HeadAsync finds no head.
        return new(rows, [.. chains.Values.ToArray()], basePath, targetPath, head?.Id);
    }

    /// <summary>Adds the context chain of a delta once.</summary>
    private static async Task AddContextDeltaJsonAsync(Call call, Dictionary<Guid, ContextChainDto> chains, Guid? deltaId)
    {
        // Chains are keyed by delta id. A null id or a delta already present skips ChainAsync, so
        // each chain is fetched at most once per call.
        if (deltaId is { } id && !chains.ContainsKey(id))
            chains[id] = await ChainAsync(id, call).ConfigureAwait(false);
    }
}
