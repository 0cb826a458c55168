/*
 * Reads the stored original prompt payloads for a set of units owned by one conversation owner. It
 * passes the owner id and unit ids to the "sessions.ReadPromptOriginals" call, then rebuilds each
 * returned row as an InferencePayload keyed by its unit id.
 */
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Agent.Plugins.Memory.Sessions
{
    public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
        IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
    {

        public async Task<IReadOnlyDictionary<Guid, InferencePayload>> ReadPromptOriginalsAsync(
            ConversationOwner owner, IReadOnlyCollection<Guid> unitIds, CancellationToken cancellationToken)
        {
            // Both checks run before the store call, so bad input fails without a round trip.
            SessionRowCodec.ValidateOwner(owner);
            ArgumentNullException.ThrowIfNull(unitIds);
            OriginalList originals = await CallAsync<OwnerIdsArguments, OriginalList>(
                "sessions.ReadPromptOriginals", new OwnerIdsArguments(owner.Id, [.. unitIds]),
                cancellationToken).ConfigureAwait(false);
            // The dictionary holds only units for which rows came back, and ToDictionary throws if
            // two rows share a UnitId.
            return originals.Originals.Select(Row<ContextPromptOriginalRow>).ToDictionary(row => row.UnitId, row => new InferencePayload(
                new InferencePayloadFormat(row.FormatKind, row.FormatVersion), row.Content));
        }


    }
}
