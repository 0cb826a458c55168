using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The context, replacement, preview and waiting-prompt reads of the Memory session store for this
/// entity model, each of the calling account's sessions (the other versions' handlers stand in
/// TranscriptStore.ExecutionContexts.cs and TranscriptStore.SessionsAndProjects.cs).
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>The owner's execution contexts in sequence order, with the one it has selected.</summary>
    private static async Task<ContextSnapshots> ListExecutionContextSnapshotsAsync(Call call, OwnerArguments args)
    {
        SessionRow owner = await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        return new(RowMap.Dtos<ExecutionContextRowDto>(await call.Set<ExecutionContextRow>().AsNoTracking().Where(row => row.OwnerId == owner.Id)
            .OrderBy(row => row.Sequence).ToListAsync(call.Token).ConfigureAwait(false)), owner.CurrentContextId);
    }

    /// <summary>The replacements of the owner's contexts (of one context when named), each with its original and accepted checkpoint.</summary>
    private static async Task<ReplacementList> ReadContextReplacementsAsync(Call call, ReplacementsArguments args)
    {
        List<ContextReplacementRow> rows = await call.Set<ContextReplacementRow>().AsNoTracking()
            .Where(row => Contexts(call).Any(context => context.Id == row.ExecutionContextId && context.OwnerId == args.OwnerId)
                && (args.ContextId == null || row.ExecutionContextId == args.ContextId))
            .OrderBy(row => row.SelectionRevision).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        var replacements = new List<ReplacementDto>(rows.Count);
        foreach (ContextReplacementRow row in rows)
            replacements.Add(new(RowMap.Dto<ContextReplacementRowDto>(row), await CheckpointByIdAsync(call, row.OriginalCheckpointId).ConfigureAwait(false),
                row.AcceptedCheckpointId is { } accepted ? await CheckpointByIdAsync(call, accepted).ConfigureAwait(false) : null!));
        return new(replacements);
    }

    private static async Task<CheckpointResult> CheckpointByIdAsync(Call call, Guid id) =>
        await CheckpointAsync(call, await call.Set<ContextCheckpointRow>().AsNoTracking().SingleOrDefaultAsync(row => row.Id == id, call.Token).ConfigureAwait(false)
            ?? throw Fail.Damaged($"Context checkpoint {id:D} is missing.")).ConfigureAwait(false);

    /// <summary>The account's prepared replacements, with the owner of each one's context.</summary>
    private static async Task<UnresolvedReplacementList> ReadUnresolvedContextReplacementsAsync(Call call, NoArguments _) =>
        new(await (from row in call.Set<ContextReplacementRow>().AsNoTracking()
                   where row.State == ReplacementPrepared
                   join context in Contexts(call).AsNoTracking() on row.ExecutionContextId equals context.Id
                   orderby row.SelectionRevision, row.Id
                   select new UnresolvedReplacementDto(context.OwnerId, row.Id, row.ExecutionContextId, row.OriginalCheckpointId))
            .ToListAsync(call.Token).ConfigureAwait(false));

    /// <summary>
    /// A preview that a pending input of the owner, or a turn on the owner's visible history,
    /// holds; any other reads as none.
    /// </summary>
    private static async Task<PreviewResult> ReadAttachmentPreviewAsync(Call call, PreviewArguments args)
    {
        bool held = await call.Set<PendingPreviewLinkRow>().AnyAsync(link => link.InputId == args.HolderId && link.PreviewId == args.PreviewId
            && call.Set<InputDeliveryRow>().Any(input => input.Id == args.HolderId && input.OwnerId == args.OwnerId), call.Token).ConfigureAwait(false);
        if (!held && await call.Set<HistoryPreviewLinkRow>().AnyAsync(link => link.NodeId == args.HolderId && link.PreviewId == args.PreviewId, call.Token).ConfigureAwait(false)
            && await call.Set<HistoryNodeRow>().AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.HolderId, call.Token).ConfigureAwait(false) is { } node)
            held = await OnPathAsync(call, await HeadAsync(call, args.OwnerId).ConfigureAwait(false), node).ConfigureAwait(false);
        PreviewRecordRow? preview = held ? await call.Set<PreviewRecordRow>().AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.PreviewId, call.Token).ConfigureAwait(false) : null;
        return new(preview is null ? null! : RowMap.Dto<PreviewRecordRowDto>(preview));
    }

    /// <summary>
    /// The owner's pending and claimed prompts in queue order, whether each carries attachments,
    /// and their previews; an archived or unknown owner waits on none.
    /// </summary>
    private static async Task<WaitingPromptList> ReadWaitingPromptsAsync(Call call, OwnerArguments args)
    {
        if (!await call.Sessions.AnyAsync(row => row.Id == args.OwnerId && !row.Archived, call.Token).ConfigureAwait(false))
            return new([], []);
        int[] waiting = [(int)PromptState.Pending, (int)PromptState.Claimed];
        var prompts = await (from row in call.Set<PromptQueueRow>().AsNoTracking()
                             where row.OwnerId == args.OwnerId && waiting.Contains(row.State)
                             join input in call.Set<InputDeliveryRow>().AsNoTracking() on row.PromptId equals input.Id
                             orderby row.Sequence
                             select new WaitingPromptDto(input.Id, input.Text, call.Set<InputAttachmentRow>().Any(item => item.InputId == input.Id)))
            .ToListAsync(call.Token).ConfigureAwait(false);
        var previews = new List<PreviewDescriptorDto>();
        foreach (WaitingPromptDto prompt in prompts)
            previews.AddRange(await PendingDescriptorsAsync(call, prompt.Id).ConfigureAwait(false));
        return new(prompts, previews);
    }

    /// <summary>An input of the account's sessions with its attachments; another's reads as none.</summary>
    private static async Task<InputResult> ReadInputAsync(Call call, IdArguments args)
    {
        InputDeliveryRow? input = await call.Set<InputDeliveryRow>().AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == args.Id && call.Sessions.Any(session => session.Id == row.OwnerId), call.Token).ConfigureAwait(false);
        return input is null ? new(null!, []) : new(RowMap.Dto<InputDeliveryRowDto>(input), RowMap.Dtos<InputAttachmentRowDto>(await call.Set<InputAttachmentRow>().AsNoTracking()
            .Where(row => row.InputId == input.Id).OrderBy(row => row.Index).ToListAsync(call.Token).ConfigureAwait(false)));
    }
}
