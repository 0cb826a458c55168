using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The tool results, their projections, the prompt originals and the context media of the
/// Memory session store for this entity model, each of the calling account's sessions (the other
/// versions' handlers stand in TranscriptStore.ToolRecords.cs and TranscriptStore.SessionStateReads.cs).
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>The owner's tool results (of one run when named) in id order, with their payloads.</summary>
    private static async Task<ToolResultRows> ReadToolResultsAsync(Call call, ToolResultsArguments args)
    {
        IQueryable<ToolResultRow> results = ToolResults(call).Where(row => row.OriginId == args.OwnerId);
        if (args.RunId is { } run)
            results = results.Where(row => row.RunId == run);
        return await ToolResultRowsAsync(call, await results.OrderBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)).ConfigureAwait(false);
    }

    /// <summary>One tool result of the owner with its payload; another owner's reads as none.</summary>
    private static async Task<ToolResultRows> ReadToolResultAsync(Call call, ToolResultArguments args) =>
        await ToolResultRowsAsync(call, await ToolResults(call).Where(row => row.Id == args.ResultId && row.OriginId == args.OwnerId)
            .ToListAsync(call.Token).ConfigureAwait(false)).ConfigureAwait(false);

    /// <summary>The owner's invocation ids with the result recorded for each.</summary>
    private static async Task<ToolResultIdList> ReadToolResultIdsAsync(Call call, OwnerArguments args) =>
        new(await ToolResults(call).Where(row => row.OriginId == args.OwnerId).OrderBy(row => row.Id)
            .Select(row => new ToolResultIdDto(row.InvocationId, row.Id)).ToListAsync(call.Token).ConfigureAwait(false));

    private static IQueryable<ToolResultRow> ToolResults(Call call) =>
        call.Set<ToolResultRow>().AsNoTracking().Where(row => call.Sessions.Any(session => session.Id == row.OriginId));

    private static async Task<ToolResultRows> ToolResultRowsAsync(Call call, List<ToolResultRow> results)
    {
        Guid[] payloads = [.. results.Select(row => row.PayloadId)];
        return new(RowMap.Dtos<ToolResultRowDto>(results), RowMap.Dtos<ToolResultPayloadRowDto>(await call.Set<ToolResultPayloadRow>().AsNoTracking()
            .Where(row => payloads.Contains(row.Id)).ToListAsync(call.Token).ConfigureAwait(false)));
    }

    /// <summary>
    /// A projection of one of the account's tool results into a context of the same owner, after
    /// the result's last one, with the media it carries; the same destination and fingerprint
    /// recorded again answers the stored projection.
    /// </summary>
    private static async Task<ToolProjectionRowDto> RecordToolProjectionAsync(Call call, RecordProjectionArguments args)
    {
        ToolProjectionRow row = RowMap.Entity<ToolProjectionRow>(args.Projection);
        ToolResultRow result = await ToolResults(call).SingleOrDefaultAsync(item => item.Id == row.ToolResultId, call.Token).ConfigureAwait(false)
            ?? throw Fail.NotFound("The original tool result does not exist.");
        if (!await call.Set<ExecutionContextRow>().AnyAsync(context => context.Id == row.ExecutionContextId && context.OwnerId == result.OriginId, call.Token).ConfigureAwait(false))
            throw Fail.NotFound("The destination context belongs to a different conversation or does not exist.");
        IQueryable<ToolProjectionRow> projections = call.Set<ToolProjectionRow>().Where(item => item.ToolResultId == row.ToolResultId);
        if (await projections.AsNoTracking().SingleOrDefaultAsync(item => item.Destination == row.Destination && item.RetryFingerprint == row.RetryFingerprint, call.Token)
                .ConfigureAwait(false) is { } existing)
            return RowMap.Dto<ToolProjectionRowDto>(existing);
        row.OwnerId = result.OriginId;
        row.Sequence = checked((await projections.MaxAsync(item => (long?)item.Sequence, call.Token).ConfigureAwait(false) ?? -1) + 1);
        call.Set<ToolProjectionRow>().Add(row);
        foreach (ContextMediaRowDto media in args.Media)
        {
            ContextMediaRow part = RowMap.Entity<ContextMediaRow>(media);
            (part.SourceId, part.OwnerId) = (row.Id, row.OwnerId);
            call.Set<ContextMediaRow>().Add(part);
        }
        await call.SaveAsync().ConfigureAwait(false);
        return RowMap.Dto<ToolProjectionRowDto>(row);
    }

    /// <summary>The projections of one tool result, in sequence order.</summary>
    private static Task<ProjectionList> ReadToolProjectionsAsync(Call call, IdArguments args) =>
        ReadToolProjectionsOfResultsAsync(call, new IdsArguments([args.Id]));

    /// <summary>The projections of the named tool results, by result and in sequence order.</summary>
    private static async Task<ProjectionList> ReadToolProjectionsOfResultsAsync(Call call, IdsArguments args)
    {
        Guid[] ids = [.. args.Ids.Distinct()];
        return new(RowMap.Dtos<ToolProjectionRowDto>(await call.Set<ToolProjectionRow>().AsNoTracking()
            .Where(row => ids.Contains(row.ToolResultId) && call.Sessions.Any(session => session.Id == row.OwnerId))
            .OrderBy(row => row.ToolResultId).ThenBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false)));
    }

    /// <summary>The owner's prompt originals, each unit stored once.</summary>
    private static async Task<NoResult> SavePromptOriginalsAsync(Call call, SaveOriginalsArguments args)
    {
        if (args.Originals.Count == 0)
            return new NoResult();
        await call.OwnerAsync(args.OwnerId, "The original-prompt conversation does not exist.").ConfigureAwait(false);
        foreach (ContextPromptOriginalRowDto original in args.Originals)
        {
            ContextPromptOriginalRow row = RowMap.Entity<ContextPromptOriginalRow>(original);
            row.OwnerId = args.OwnerId;
            call.Set<ContextPromptOriginalRow>().Add(row);
        }
        await call.SaveAsync().ConfigureAwait(false);
        return new NoResult();
    }

    /// <summary>Which of the named units have a stored original of the owner.</summary>
    private static async Task<IdList> ReadPromptOriginalUnitsAsync(Call call, OwnerIdsArguments args) =>
        new(await PromptOriginals(call, args).Select(row => row.UnitId).ToListAsync(call.Token).ConfigureAwait(false));

    /// <summary>The stored originals of the named units of the owner.</summary>
    private static async Task<OriginalList> ReadPromptOriginalsAsync(Call call, OwnerIdsArguments args) =>
        new(RowMap.Dtos<ContextPromptOriginalRowDto>(await PromptOriginals(call, args).ToListAsync(call.Token).ConfigureAwait(false)));

    private static IQueryable<ContextPromptOriginalRow> PromptOriginals(Call call, OwnerIdsArguments args)
    {
        Guid[] units = [.. args.Ids.Distinct()];
        return call.Set<ContextPromptOriginalRow>().AsNoTracking()
            .Where(row => row.OwnerId == args.OwnerId && units.Contains(row.UnitId) && call.Sessions.Any(session => session.Id == row.OwnerId));
    }

    /// <summary>Which of the named sources have stored context media.</summary>
    private static async Task<IdList> ReadContextMediaSourcesAsync(Call call, IdsArguments args) =>
        new(await ContextMedia(call, args).Select(row => row.SourceId).Distinct().ToListAsync(call.Token).ConfigureAwait(false));

    /// <summary>The stored context media of the named sources.</summary>
    private static async Task<MediaList> ReadContextMediaAsync(Call call, IdsArguments args) =>
        new(RowMap.Dtos<ContextMediaRowDto>(await ContextMedia(call, args).OrderBy(row => row.SourceId).ThenBy(row => row.Index)
            .ToListAsync(call.Token).ConfigureAwait(false)));

    private static IQueryable<ContextMediaRow> ContextMedia(Call call, IdsArguments args)
    {
        Guid[] sources = [.. args.Ids.Distinct()];
        return call.Set<ContextMediaRow>().AsNoTracking()
            .Where(row => sources.Contains(row.SourceId) && call.Sessions.Any(session => session.Id == row.OwnerId));
    }
}
