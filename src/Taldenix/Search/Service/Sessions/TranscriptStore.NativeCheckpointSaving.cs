/*
 * Saves a native checkpoint for an execution context after confirming the context belongs to the
 * given owner. It then returns the context's state, rebuilt from its chain, together with the
 * inner save's result.
 */
using System.Data;
using System.Linq;
using System.Text.Json;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<NativeCheckpointResult> SaveNativeCheckpointAsync(Call call, NativeCheckpointArguments args)
    {
        // Ownership is checked before saving, so a checkpoint is never written against another
        // owner's context.
        var exists = await Contexts(call).AnyAsync(row => row.Id == args.ContextId && row.OwnerId == args.OwnerId, call.Token).ConfigureAwait(false);
        if (!exists)
            throw new InvalidOperationException("Native checkpoint context was not found.");
        var stored = await SaveNativeCheckpointAsync(call, args.ContextId, args.OwnerId, args.Checkpoint).ConfigureAwait(false);
        // The chain and state are read after the save, so the returned state already includes the
        // checkpoint just written.
        return new NativeCheckpointResult(await StateAsync(call, await ChainAsync(call, args.ContextId, args.OwnerId).ConfigureAwait(false)), stored);
    }
}
