using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// sessions.open, the first call of a Memory session store (moved here from TranscriptStore.QueueAndResponseRows.cs,
/// whose other members are of another version and wait out of the build).
/// </summary>
internal sealed partial class TranscriptStore
{
    public static async Task<OpenResult> OpenAsync(Call call, OpenArguments args)
    {
        // Check existence first to return NotFound cleanly, then pin the source to the store.
        if (!await call.Set<SourceRow>().AnyAsync(row => row.Id == args.ApplicationSourceId, call.Token).ConfigureAwait(false))
        {
            throw Fail.NotFound($"Source {args.ApplicationSourceId} does not exist.");
        }

        // SingleAsync throws unless the store holds exactly one identity row.
        var identity = await call.Set<StoreIdentityRow>().SingleAsync(call.Token).ConfigureAwait(false);
        // Pinning the transcript to the source replaces any source pinned before.
        identity.TranscriptSourceId = args.ApplicationSourceId;
        await call.SaveAsync().ConfigureAwait(false);
        return new OpenResult(Guid.Parse(identity.StoreId));
    }
}
