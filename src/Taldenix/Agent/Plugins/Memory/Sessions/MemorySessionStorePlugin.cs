/*
 * Loads a Memory-backed session store into a private service container and registers it as the
 * core session store, a readiness provider and a data store. It also exports the store and a
 * Search connector, and holds the store in the plugin data store until Stop. Opening runs through
 * two callbacks bound on the store: PrepareOpeningAsync probes the Search service folder, checks
 * the recorded writer and prepares the store, and ResolveOpeningAsync turns an opening's outcome
 * into core evidence. Once Start runs, account changes can disable the plugin and global
 * model-store changes can restart the service. SessionAccountScope pins the session store to one
 * broker account.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

/// <summary>
/// Provides the core session store and memory search through the connected Search service.
/// </summary>
public sealed class MemorySessionStorePlugin : AgentPlugin, ICoreProviderReadiness
{
    /// <summary>
    /// Names the exported authoritative Session store.
    /// </summary>
    public const string StoreExport = "session-store.store";
    /// <summary>
    /// Names the exported memory-search connector.
    /// </summary>
    public const string SearchExport = "memory.search";
    /// <summary>
    /// Records only the service error code because the exception argument is passed as null;
    /// OpenAsync rethrows after logging.
    /// </summary>
    private static readonly Action<ILogger, ServiceErrorCode, Exception> StoreRefused =
        LoggerMessage.Define<ServiceErrorCode>(LogLevel.Error, new EventId(1, "MemorySessionStoreRefused"), "Memory Session Store could not open its store: the Search service failed with {ServiceErrorCode}");
    /// <summary>
    /// Serves the exported Search connector, and the store receives it in the first two
    /// constructors.
    /// </summary>
    private readonly Func<CancellationToken, Task<SearchClient>> connect;
    /// <summary>
    /// Called once, lazily, by the singleton factory in OnLoad with the codec, time provider,
    /// account reader and attachments-folder reader.
    /// </summary>
    private readonly Func<IInferencePayloadCodec, TimeProvider, Func<CancellationToken, Task<BrokerAccountView>>, Func<CancellationToken, ValueTask<string>>, MemorySessionStore> createStore;
    /// <summary>
    /// Set in Start and cleared with Interlocked.Exchange in DetachObserversAsync, so a second
    /// detach disposes nothing.
    /// </summary>
    private IAsyncDisposable? accountChanges;
    private IChangeSubscription? modelFilesChanges;
    /// <summary>
    /// Set in OnLoad; the callbacks and handlers dereference it with the null-forgiving operator,
    /// so they assume OnLoad has run.
    /// </summary>
    private MemorySessionStore? store;
    /// <summary>
    /// The data-store hold taken at the end of OnLoad and released by Stop.
    /// </summary>
    private IPluginRegistration? holding;
    private ILogger? logger;

    /// <summary>
    /// Creates the plugin with the production Search service connection.
    /// </summary>
    public MemorySessionStorePlugin()
    {
        // ConnectAsync reads Context only when it is invoked, so building the plugin does not
        // touch Context.
        connect = ConnectAsync;
        createStore = (codec, time, account, folder) => new MemorySessionStore(connect, StopServiceAsync, account, codec, time, folder);
    }

    /// <summary>
    /// Both injected delegates go to the store; the exported connector uses the injected connect as
    /// well.
    /// </summary>
    internal MemorySessionStorePlugin(Func<CancellationToken, Task<SearchClient>> connect, Func<CancellationToken, Task> stopService)
    {
        this.connect = connect;
        createStore = (codec, time, account, folder) => new MemorySessionStore(connect, stopService, account, codec, time, folder);
    }

    /// <summary>
    /// Only the store is replaced here; the exported connector still uses the production
    /// ConnectAsync.
    /// </summary>
    internal MemorySessionStorePlugin(Func<IInferencePayloadCodec, TimeProvider, Func<CancellationToken, Task<BrokerAccountView>>, Func<CancellationToken, ValueTask<string>>, MemorySessionStore> createStore)
    {
        connect = ConnectAsync;
        this.createStore = createStore;
    }

    /// <inheritdoc />
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        // Checked before any registration, so a cancelled load registers nothing.
        cancellationToken.ThrowIfCancellationRequested();
        var host = Context.HostServices;
        logger = Context.Services.Logging.CreateLogger(typeof(MemorySessionStorePlugin).FullName!);
        var core = host.GetRequiredService<CoreServiceRegistration>();
        // The codec comes from the inference export of the core, not from the host container.
        var codec = host.GetRequiredService<ExportedServiceImports>().Import<IInferencePayloadCodec>("core.inference", "inference.codec");
        var time = host.GetRequiredService<TimeProvider>();
        // The singleton factory runs when the next line resolves the store, so createStore is
        // called during OnLoad.
        var created = core.RegisterPrivateServices(new Microsoft.Extensions.DependencyInjection.ServiceCollection().AddSingleton(_ =>
            createStore(codec, time, ReadAccountAsync, ReadAttachmentsFolderAsync)));
        var sessions = created.GetRequiredService<MemorySessionStore>();
        store = sessions;
        // Binds the opening callbacks before the store is registered, exported or held, so
        // anything reached through those registrations finds them in place.
        sessions.BindOpening(PrepareOpeningAsync, ResolveOpeningAsync);
        core.Register<ISessionStore>("core.session-store", sessions);
        core.RegisterReadiness(this);
        core.RegisterDataStore(sessions);
        core.Export<ISessionStore>(StoreExport, sessions);
        core.Export(SearchExport, (ISearchServiceConnector)new OwnedSearchConnector(connect));
        // Kept until Stop disposes it; OnShutdown does not release it.
        holding = await Context.DataStore.HoldAsync(sessions, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default)
    {
        // Throws instead of waiting when OnLoad has not run or the opening has not produced a
        // receipt.
        var sessions = store ?? throw new InvalidOperationException("The session store has not loaded.");
        if (sessions.OpeningReceipt is null) throw new InvalidOperationException("The Memory store has not committed its opening.");
        await OpenAsync(sessions, logger!, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Logs a protocol failure from InitializeAsync and rethrows it with `throw;`, which keeps the
    /// original stack; other exceptions pass through without logging.
    /// </summary>
    internal static async Task OpenAsync(MemorySessionStore store, ILogger logger, CancellationToken token)
    {
        try { await store.InitializeAsync(token).ConfigureAwait(false); }
        catch (ServiceProtocolException exception)
        {
            StoreRefused(logger, exception.Code, null);
            throw;
        }
    }

    /// <summary>
    /// Probes the existing image first. If the service was never set up, it prepares the store
    /// directly; otherwise it validates the recorded writer before preparing.
    /// </summary>
    private async Task<SearchStoreOpening> PrepareOpeningAsync(CoreStoreOpeningContext context, CancellationToken token)
    {
        var expected = store!.ExpectedStoreId(context.ExpectedStore);
        var request = new SearchStoreOpenRequest(
            context.OperationId, expected, context.Candidate.PluginId,
            context.Candidate.Version, context.Candidate.PackageFingerprint, context.HasHandoff);
        // These folders have CreateIfMissing set to true, so probing and preparing may create
        // them.
        var folders = await FoldersAsync(token).ConfigureAwait(false);
        SearchStoreEvidence observed;
        try
        {
            observed = await SearchClientRuntime.ProbeStoreOpeningAsync(
                folders, new SearchStoreProbeRequest(context.OperationId, expected, null, request), token, Context.PackageDirectory).ConfigureAwait(false);
        }
        catch (ServiceProtocolException error) when (error.Code == ServiceErrorCode.RuntimeUnavailable)
        {
            // No owner has set the service up in this folder yet: there is no writer to check, and
            // preparing the store installs the service and opens it as uninitialized.
            return await SearchClientRuntime.PrepareStoreAsync(folders, request, token, Context.PackageDirectory).ConfigureAwait(false);
        }
        // A store held by a running service is stopped without creating folders or passing model
        // files, and then probed once more. A second StoreInUse is not retried and goes on to
        // validation.
        if (observed.Kind == SearchStoreImageKind.Unknown && observed.ErrorCode == "StoreInUse")
        {
            await SearchClientRuntime.StopServiceAsync(
                folders with { CreateIfMissing = false, ModelFiles = null }, token, Context.PackageDirectory).ConfigureAwait(false);
            observed = await SearchClientRuntime.ProbeStoreOpeningAsync(
                folders, new SearchStoreProbeRequest(context.OperationId, expected, null, request), token, Context.PackageDirectory).ConfigureAwait(false);
        }
        ValidateObservedWriter(store, context, observed);
        return await SearchClientRuntime.PrepareStoreAsync(folders, request, token, Context.PackageDirectory).ConfigureAwait(false);
    }

    /// <summary>
    /// With a recorded commit, the store IDs must agree and the writer must be either the candidate
    /// built by the reader's service build or the distinct previous version. Without a recorded
    /// commit, only an Unknown image is refused.
    /// </summary>
    internal static void ValidateObservedWriter(MemorySessionStore store, CoreStoreOpeningContext context, SearchStoreEvidence observed)
    {
        if (observed.RecordedCommit is { } recorded)
        {
            var commit = new CoreStoreVersion(recorded.OwnerPluginId, recorded.OwnerVersion, recorded.OwnerFingerprint);
            // The candidate counts as owner only when its plugin ID, version and fingerprint match
            // and its service build digest equals the reader's; a missing Structure compares the
            // digest with null.
            var owner = commit == context.Candidate && recorded.ServiceBuildDigest == observed.Structure?.ReaderBuildDigest;
            // For example, with Previous v1, Candidate v2 and a commit written by v1, previous is
            // true. When Previous equals Candidate, only the owner test can accept.
            var previous = context.Previous is { } value && value != context.Candidate && commit == value;
            // On a store mismatch, the evidence drops the recorded commit and reports an Unknown
            // image, so no writer identity is carried forward.
            if (observed.StoreId != recorded.StoreId || (store.ExpectedStoreId(context.ExpectedStore) is { } expected && expected != recorded.StoreId))
                throw new CoreStoreOpeningException(store.EvidenceFrom(observed with { Kind = SearchStoreImageKind.Unknown, RecordedCommit = null }, context) with
                {
                    ErrorCode = "StoreMismatch",
                    Message = "The observed writer does not belong to the selected Memory store."
                });
            // A known store written by neither the candidate nor the previous version is reported
            // as a writer-receipt mismatch.
            if (!owner && !previous)
                throw new CoreStoreOpeningException(store.EvidenceFrom(observed, context) with { Kind = CoreStoreEvidenceKind.WriterReceiptMismatch });
            return;
        }
        if (observed.Kind == SearchStoreImageKind.Unknown)
            throw new CoreStoreOpeningException(store.EvidenceFrom(observed, context));
    }

    /// <summary>
    /// A SearchStoreOpeningException passed as error takes precedence over the opening's own
    /// failure. With neither, the evidence is Unknown with OpeningFailed. If any request field
    /// differs from the context, it is Unknown with StoreMismatch.
    /// </summary>
    private async Task<CoreStoreOpeningEvidence> ResolveOpeningAsync(
        CoreStoreOpeningContext context, SearchStoreOpening? opening, Exception? error, CancellationToken token)
    {
        // Read before branching, but used only when a retained previous service is selected.
        var folders = await FoldersAsync(token).ConfigureAwait(false);
        CoreStoreOpeningEvidence evidence;
        SearchStoreOpeningException? observed = error as SearchStoreOpeningException;
        if (observed is null && opening is not null) observed = await opening.ResolveFailureAsync(token).ConfigureAwait(false);
        if (observed is null)
            evidence = new CoreStoreOpeningEvidence(
                CoreStoreEvidenceKind.Unknown, context.ExpectedStore, null, null, null, null,
                "OpeningFailed", "The selected Memory opening has no complete owner evidence.", null);
        else if (observed.Request.OperationId != context.OperationId ||
            observed.Request.OwnerPluginId != context.Candidate.PluginId ||
            observed.Request.OwnerVersion != context.Candidate.Version ||
            observed.Request.OwnerFingerprint != context.Candidate.PackageFingerprint ||
            (store!.ExpectedStoreId(context.ExpectedStore) is { } expectedStore && observed.Request.ExpectedStoreId != expectedStore))
            evidence = new CoreStoreOpeningEvidence(
                CoreStoreEvidenceKind.Unknown, context.ExpectedStore, null, null, null,
                null, "StoreMismatch", "The Memory opening evidence does not match its selected boundary.", null);
        else
        {
            var search = observed.Evidence;
            // The opening's receipt replaces the recorded commit and store ID from the failure
            // evidence, so the result reflects what this opening committed.
            var exactTop = opening?.Receipt;
            if (exactTop is not null) search = search with { RecordedCommit = exactTop, StoreId = exactTop.StoreId };
            evidence = store!.EvidenceFrom(search, context, observed.BeforeImageFingerprint);
        }
        // Only a verified previous image with a known previous package directory switches the
        // folders back to the retained service of that package.
        if (evidence.Kind == CoreStoreEvidenceKind.PreviousImageVerified &&
            context.PreviousPackageDirectory is { } previousDirectory)
            await SearchClientRuntime.SelectRetainedServiceAsync(folders, previousDirectory, context.OperationId, token).ConfigureAwait(false);
        return evidence;
    }

    private async Task<SearchClient> ConnectAsync(CancellationToken token) =>
        await SearchClientRuntime.ConnectAsync(await FoldersAsync(token).ConfigureAwait(false), token, Context.PackageDirectory).ConfigureAwait(false);

    private async Task StopServiceAsync(CancellationToken token) =>
        await SearchClientRuntime.StopServiceAsync(await FoldersAsync(token).ConfigureAwait(false), token, Context.PackageDirectory).ConfigureAwait(false);

    /// <summary>
    /// Reads the user directory and the model-store setting on every call, so a changed setting
    /// reaches the next connect or stop.
    /// </summary>
    private async Task<ServiceFolders> FoldersAsync(CancellationToken token)
    {
        var user = await Context.DataStore.GetUserDirectoryAsync(token).ConfigureAwait(false);
        var models = await Context.HostServices.GetRequiredService<CoreSettings>().ReadTensorModelStoreAsync(token).ConfigureAwait(false);
        // Creation is allowed here; the StoreInUse stop in PrepareOpeningAsync turns it off with a
        // `with` copy.
        return new ServiceFolders(user, models, true);
    }

    private Task<BrokerAccountView> ReadAccountAsync(CancellationToken token) =>
        SessionAccountScope.ReadCurrentAsync(Context.HostServices.GetRequiredService<BrokerAccount>(), token);

    private async ValueTask<string> ReadAttachmentsFolderAsync(CancellationToken token) =>
        await Context.HostServices.GetRequiredService<CoreSettings>().ReadAttachmentsFolderAsync(token).ConfigureAwait(false);

    /// <inheritdoc />
    public override async ValueTask Start(CancellationToken cancellationToken)
    {
        // Both subscriptions exist before the first account check below, so a change after
        // subscribing still raises a callback.
        accountChanges = await Context.HostServices.GetRequiredService<BrokerAccount>()
            .SubscribeChangesAsync(AccountChangedAsync, cancellationToken).ConfigureAwait(false);
        modelFilesChanges = await Context.HostServices.GetRequiredService<CoreSettings>()
            .SubscribeAsync(ModelFilesChangedAsync, cancellationToken).ConfigureAwait(false);
        await AccountChangedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only an account mismatch or a sign-in requirement disables the plugin; any other failure
    /// from the check propagates to the caller.
    /// </summary>
    private async ValueTask AccountChangedAsync(CancellationToken token)
    {
        try { await store!.CheckCurrentAccountAsync(token).ConfigureAwait(false); }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or BrokerSignInRequiredException)
        {
            await Context.DisableAsync(
                "The signed-in Harness account changed. Reload the Sessions provider.",
                token).ConfigureAwait(false);
        }
    }

    private async ValueTask ModelFilesChangedAsync(PluginSettingChanged change, CancellationToken token)
    {
        // Project-scoped settings and other keys are ignored; only the global tensor.model-store
        // key applies.
        if (change.Key != "tensor.model-store" || change.Context.ProjectId is not null) return;
        // The store decides whether the change needs a restart; a false result leaves the running
        // service alone.
        if (store!.ObserveModelFilesChange()) await store.RestartServiceAsync(token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override ValueTask OnShutdown(CancellationToken cancellationToken) => DetachObserversAsync();

    /// <inheritdoc />
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Releases the hold before detaching observers. The exchange makes a repeated Stop skip
        // the disposal.
        var registration = Interlocked.Exchange(ref holding, null);
        if (registration is not null) await registration.DisposeAsync().ConfigureAwait(false);
        await DetachObserversAsync().ConfigureAwait(false);
    }

    private async ValueTask DetachObserversAsync()
    {
        // Stop and OnShutdown can both reach this, and each subscription is disposed at most once.
        if (Interlocked.Exchange(ref modelFilesChanges, null) is { } models) await models.DisposeAsync().ConfigureAwait(false);
        if (Interlocked.Exchange(ref accountChanges, null) is { } accounts) await accounts.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Each ConnectAsync call invokes the connect delegate again; the connector keeps no client of
    /// its own.
    /// </summary>
    internal sealed class OwnedSearchConnector(Func<CancellationToken, Task<SearchClient>> connect) : ISearchServiceConnector
    {
        public Task<SearchClient> ConnectAsync(CancellationToken cancellationToken = default) => connect(cancellationToken);
    }
}

/// <summary>
/// Record equality compares both broker and account ID, which RequireCurrent relies on to spot a
/// changed account.
/// </summary>
internal sealed record SessionAccountScope(string Broker, string AccountId)
{
    internal string Key => AccountNamespaces.Key(Broker, AccountId);

    /// <summary>
    /// An approved view with a blank account ID triggers one refresh; any other view is returned as
    /// it is.
    /// </summary>
    internal static async Task<BrokerAccountView> ReadCurrentAsync(BrokerAccount account, CancellationToken token)
    {
        var current = await account.GetViewAsync(token).ConfigureAwait(false);
        return current.Status == BrokerAccountStatus.Approved && string.IsNullOrWhiteSpace(current.AccountId)
            ? await account.RefreshViewAsync(token).ConfigureAwait(false)
            : current;
    }

    internal static SessionAccountScope From(BrokerAccountView account)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (account.Status != BrokerAccountStatus.Approved || string.IsNullOrWhiteSpace(account.AccountId))
            throw BrokerAccount.SignInRequired();
        return new SessionAccountScope(account.Broker.GetLeftPart(UriPartial.Authority), account.AccountId);
    }

    /// <summary>
    /// From may throw the sign-in error first when the current view is no longer approved; a
    /// different broker authority or account ID raises UnauthorizedAccessException.
    /// </summary>
    internal void RequireCurrent(BrokerAccountView current)
    {
        if (From(current) != this)
            throw new UnauthorizedAccessException("The signed-in Harness account changed. Reload the Sessions provider.");
    }
}
