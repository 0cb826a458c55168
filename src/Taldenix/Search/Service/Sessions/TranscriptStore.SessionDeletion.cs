/*
 * Applies any decided owner changes first, then collects the ids of every session in the project
 * named by args.Id and hands them to DeleteStepAsync.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<DeleteProgress> DeleteSessionsAsync(
        Call call,
        OwnerChangeArguments args)
    {
        if (args.Decided != null)
        {
            await ApplyChangesAsync(call, args.Decided)
                .ConfigureAwait(false);
        }

        // The ids are read only after ApplyChangesAsync finishes, so the list reflects those
        // changes.
        Guid[] ids = [.. await call.Sessions
            .Where(row => row.ProjectId == args.Id)
            .Select(row => row.Id)
            .ToListAsync(call.Token)
            .ConfigureAwait(false)];
        return await DeleteStepAsync(call, ids, DeleteBatchNodes, args.Id)
            .ConfigureAwait(false);
    }
}
