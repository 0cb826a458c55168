using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;

using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// Per-scope conversation store: the session, its queue, its message log, and its
/// compaction summary.
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>
    /// Applies the changes the caller decided, if any, then runs the first removal step
    /// for the session. Refused when no session of that kind exists.
    /// </summary>
    public static async Task<DeleteProgress> OwnerChangeAsync(Call call, OwnerChangeArguments args)
    {
        if (args.Decided is { } changes)
        {
            await ApplyChangesAsync(call, changes).ConfigureAwait(false);
        }

        // Changes are applied before this check, so they stay applied even when the session is
        // then refused. Only rows of Kind 1 pass, while DeleteAsync accepts any kind.
        bool exists = await call.Sessions.AnyAsync(
            row => row.Id == args.Id && row.Kind == 1, call.Token).ConfigureAwait(false);
        if (!exists)
        {
            throw Fail.NotFound("The worker does not exist.");
        }

        // This runs only one batch-limited step, so the caller repeats until the progress reports
        // Finished.
        return await DeleteStepAsync(
            call, [args.Id], DeleteBatchNodes).ConfigureAwait(false);
    }

    /// <summary>Runs removal steps over the listed sessions until removal has
    /// finished.</summary>
    public static async Task AssimilateAsync(
        Call call, IReadOnlyCollection<Guid> named)
    {
        // The loop ends only when a step reports Finished, with no cap on the number of steps.
        while (true)
        {
            // int.MaxValue lifts the DeleteBatchNodes limit used by the single-step paths.
            DeleteProgress progress = await DeleteStepAsync(
                call, named, int.MaxValue).ConfigureAwait(false);
            if (progress.Finished)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Applies the changes the caller decided, if any, then runs one removal step for
    /// the session. Idempotent once removal has finished: a session that no longer
    /// exists reports removal as finished.
    /// </summary>
    public static async Task<DeleteProgress> DeleteAsync(Call call, OwnerChangeArguments args)
    {
        if (args.Decided is { } changes)
        {
            await ApplyChangesAsync(call, changes).ConfigureAwait(false);
        }

        bool exists = await call.Sessions.AnyAsync(
            row => row.Id == args.Id, call.Token).ConfigureAwait(false);
        // A missing session reports finished, so repeating the call after removal succeeds rather
        // than failing.
        return exists
            ? await DeleteStepAsync(call, [args.Id], DeleteBatchNodes).ConfigureAwait(false)
            : new DeleteProgress(true);
    }

    /// <summary>
    /// Each call does at most one unit of work, so a large deletion advances over many calls. It
    /// reports not-done after clearing one member or releasing one history batch, and finishes only
    /// when neither has work left. An empty member set goes straight to finishing.
    /// </summary>
    private static async Task<DeleteProgress> DeleteStepAsync(Call call, IReadOnlyCollection<Guid> named,
        int batchNodes, Guid? project = null)
    {
        var set = await MembersAsync(call, named);
        if (set.Length != 0)
        {
            if (await ClearOneMemberAsync(call, set))
                return new DeleteProgress(false);
            if (await ReleaseOneHistoryAsync(call, set, batchNodes))
                return new DeleteProgress(false);
        }

        await FinishAsync(call, set, project);
        return new DeleteProgress(true);
    }
}
