/*
 * Opens the store lazily for the current broker account and serves three session queries once it
 * is open. EnsureOpenAsync holds the initialization semaphore while it opens. If the store is
 * already open, it only checks that the account is still current. Otherwise it picks a client,
 * registers the application and sends "sessions.open" to get the store id. The query methods
 * validate their arguments, send them through CallAsync, and turn the returned rows into SDK
 * types.
 */
using System.Runtime.ExceptionServices;

using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore :
    ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore, IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    private async Task EnsureOpenAsync(CancellationToken cancellationToken)
    {
        // A store with a prepare step must have a prepared opening or a receipt before first use,
        // so calling it before preparation fails here.
        if (prepareOpening is not null && preparedOpening is null && OpeningReceipt is null)
        {
            throw new InvalidOperationException("The core-managed Memory store has not prepared its opening.");
        }
        // The semaphore lets only one caller open at a time, and the finally block releases it on
        // every path, including early return and rethrow.
        await initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            BrokerAccountView broker = await currentAccount(cancellationToken).ConfigureAwait(false);
            // An open store is not reopened: a change of broker account just throws from
            // RequireCurrent.
            if (account is not null && storeId != Guid.Empty)
            {
                account.RequireCurrent(broker);
            }
            else
            {
                // A scope kept from an earlier attempt is reused, so a different broker account is
                // rejected rather than adopted.
                SessionAccountScope current = account ?? SessionAccountScope.From(broker);
                current.RequireCurrent(broker);
                // When a delegate already exists and no prepare step is set, only the open request
                // is repeated, reusing the stored application id without reconnecting.
                if (invoke is not null && prepareOpening is null)
                {
                    OpenResult ready = await SendAsync<OpenArguments, OpenResult>("sessions.open", new(applicationSourceId), null, cancellationToken).ConfigureAwait(false);
                    storeId = ready.StoreId;
                    return;
                }
                SearchClient opened;
                // Client choice in order: a prepared opening without a receipt, then a prepared
                // opening when nothing is connected yet, otherwise a new connection.
                if (preparedOpening is { Receipt: null } pending)
                {
                    opened = pending.Client;
                }
                else if (preparedOpening is { } prepared && client is null && invoke is null)
                {
                    opened = prepared.Client;
                }
                else
                {
                    opened = await connect(cancellationToken).ConfigureAwait(false);
                }
                try
                {
                    Guid registered = await opened.RegisterApplicationAsync("taldenix.harness", "TaldenixHarness", cancellationToken).ConfigureAwait(false);
                    // The account is checked again after the awaited registration because it may
                    // have changed meanwhile. A mismatch throws into the catch below.
                    BrokerAccountView freshness = await currentAccount(cancellationToken).ConfigureAwait(false);
                    current.RequireCurrent(freshness);
                    account = current;
                    invoke = opened.InvokeSessionAsync;
                    applicationSourceId = registered;
                    OpenResult ready = await SendAsync<OpenArguments, OpenResult>("sessions.open", new OpenArguments(registered), null, cancellationToken).ConfigureAwait(false);
                    storeId = ready.StoreId;
                    // The client is stored only after the open request succeeds, so a failed
                    // attempt never leaves it set.
                    client = opened;
                }
                catch (Exception error)
                {
                    // Clearing these lets the next call retry the whole open; the failed client is
                    // disposed so no connection leaks, unless the prepared opening owns it.
                    invoke = null;
                    account = null;
                    if (opened != preparedOpening?.Client) await opened.DisposeAsync().ConfigureAwait(false);
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
            }
        }
        finally
        {
            initialization.Release();
        }
    }

    async Task<IReadOnlyList<StoredSession>> ISessionStore.ListWorkersAsync(BackgroundWorkerQuery? query, CancellationToken cancellationToken)
    {
        string? plugin = query?.PluginId;
        // A null plugin id means no filter, but a given one must not be empty or whitespace.
        if (plugin is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(plugin);
        }
        Guid? origin = query?.OriginatingSessionId;
        if (origin is Guid originId)
        {
            SessionRowCodec.ValidateId(originId);
        }
        Taldenix.Agent.Sdk.SessionStatus[]? states = query?.Statuses?.ToArray();
        // IsDefined rejects integers cast to the enum that match no declared member.
        if (states is not null && states.Any(state => !Enum.IsDefined(state)))
        {
            throw new ArgumentException("Unknown worker state.", nameof(query));
        }
        // Statuses are sent as their integer values, and null leaves the filter unset.
        SessionList list = await CallAsync<ListWorkersArguments, SessionList>("sessions.ListWorkers", new ListWorkersArguments(
            query?.PluginId,
            query?.OriginatingSessionId,
            states is null ? null : [.. states.Select(status => (int)status)]),
            cancellationToken).ConfigureAwait(false);
        return Array.AsReadOnly(list.Sessions.Select(ReadStored).ToArray());
    }

    async Task<IReadOnlyDictionary<(Guid SourceId, int PartIndex), byte[]>> ISessionStore.ReadContextMediaAsync(IReadOnlyCollection<Guid> sourceIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourceIds);
        MediaList media = await CallAsync<IdsArguments, MediaList>("sessions.ReadContextMedia", new IdsArguments([.. sourceIds]), cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two rows share the same source id and part index.
        return media.Media.Select(Row<ContextMediaRow>).ToDictionary(row => (row.SourceId, row.Index), row => row.Data);
    }

    async Task<StoredPromptInput?> ISessionStore.ReadInputAsync(Guid inputId, CancellationToken cancellationToken)
    {
        SessionRowCodec.ValidateId(inputId);
        InputResult result = await CallAsync<IdArguments, InputResult>("sessions.ReadInput", new(inputId), cancellationToken).ConfigureAwait(false);
        // A missing input yields null. Attachments are sorted by Index before decoding, whatever
        // order the rows arrive in.
        return result.Input is null ? null : SessionRowCodec.ReadInput(Row<InputDeliveryRow>(result.Input),
            result.Attachments.Select(Row<InputAttachmentRow>).OrderBy(item => item.Index).ToArray());
    }
}
