using System.Data;
using System.Linq;
using System.Text.Json;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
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

    public async Task<NativeCheckpointResult> SaveNativeCheckpointAsync(Call call, NativeCheckpointArguments args)
    {
        // Ownership is checked before saving, so a checkpoint is never written against another
        // owner's context.
        var exists = await Contexts(call).AnyAsync(row => row.Id == args.ContextId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false);
        if (!exists)
            throw new InvalidOperationException("Native checkpoint context was not found.");
        var stored = await SaveNativeCheckpointAsync(call, args.ContextId, args.OwnerId, args.Checkpoint).ConfigureAwait(false);
        return new NativeCheckpointResult(await StateAsync(call, await ChainAsync(call, args.ContextId, args.OwnerId).ConfigureAwait(false)), stored);
    }
}
