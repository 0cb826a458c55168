/*
 * Keeps one MCP server available to one conversation. A background loop, started by the
 * constructor, alternates between two phases. Preparing checks the configuration, obtains consent
 * and offers tools from the cached catalog. Serving waits on a single wake semaphore and opens a
 * connection only when ConnectAsync has left a pending demand. Retry, SetFilter, consent changes
 * and connection callbacks do little more than set integer flags and call Wake, and the loop
 * consumes those flags in a fixed order. State shared with other threads is guarded by the gate
 * lock, while the published catalogs are swapped with Volatile and an epoch counter keeps
 * callbacks from a replaced connection from touching a newer one's catalogs.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal sealed partial class McpServerRuntime : IMcpResourceRuntime, IAsyncDisposable
{
    /// <summary>
    /// How long a failed stdio attempt waits for the server's standard error summary, and only when
    /// the failure is classified as the stream having closed.
    /// </summary>
    internal static readonly TimeSpan StandardErrorWait = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Upper bound on a server's Retry-After delay. A 429 or 503 asking for an hour blocks
    /// ConnectAsync for ten minutes at most.
    /// </summary>
    internal static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Used both when consent is found declined at acquisition and when a consent that had been
    /// accepted is later declined.
    /// </summary>
    internal const string NotAllowed = "Not allowed. Choose Allow in Settings, MCP servers to start it.";

    /// <summary>
    /// A wake flag, not a counter: with a maximum count of one, several Wake calls between two
    /// waits collapse into a single release. Every waiter must therefore re-check all the dirty
    /// flags after it wakes.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0, 1);
    /// <summary>
    /// Guards state, diagnostic, offered, live, demand, blocked, lastFailure, filter, toolCounts,
    /// offering and attempt. Callbacks such as changed() and publishing run outside it.
    /// </summary>
    private readonly object gate = new();
    private readonly PluginContext context;
    private readonly McpOAuthCoordinator oauth;
    private readonly IPluginToolSourceRegistration source;
    private readonly McpResourceService resources;
    private readonly McpCatalogCache cache;
    private readonly McpRoots roots;
    private readonly McpClientRequests clientRequests;
    private readonly McpDiagnostics diagnostics;
    private readonly McpElicitation? elicitation;
    /// <summary>
    /// Linked to the host's lifetime and cancelled by DisposeAsync. Its cancellation is the only
    /// way the loop ends.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly Action changed;
    private readonly McpConsent? consent;
    private readonly McpNotices? notices;

    /// <summary>
    /// The linked source of the connection attempt in progress. CancelAttempt cancels it to drop
    /// that connection without stopping the runtime, and it is null between attempts.
    /// </summary>
    private CancellationTokenSource? attempt;
    /// <summary>
    /// Held from the moment consent is granted until it is lost or the loop ends. PrepareAsync only
    /// acquires a new one while this is null.
    /// </summary>
    private McpConsentWatch? consentWatch;
    private readonly Task loop;

    /// <summary>
    /// Replaced as a whole through Volatile, never mutated, so readers outside the lock see either
    /// the old or the new set of catalogs.
    /// </summary>
    private McpRuntimeCatalogs catalogs = McpRuntimeCatalogs.None;
    /// <summary>
    /// The tool definitions last offered to the model, keyed by ordinal name. Handlers compare the
    /// live definition against these before any call goes out.
    /// </summary>
    private IReadOnlyDictionary<string, McpTool> offered = new Dictionary<string, McpTool>(StringComparer.Ordinal);
    /// <summary>
    /// The tools listed over the current connection. It is null whenever there is no connection,
    /// which makes every held handler refuse its call.
    /// </summary>
    private IReadOnlyDictionary<string, McpTool>? live;
    /// <summary>
    /// One completion source shared by every ConnectAsync caller waiting at the same time. A
    /// non-null value is what makes ServeAsync start an attempt; it is completed and cleared on
    /// success, or failed through FailWaiters.
    /// </summary>
    private TaskCompletionSource<McpRuntimeCatalogs>? demand;
    /// <summary>
    /// The previous fetch task, handed back to the cache on the next fetch.
    /// </summary>
    private Task<McpCatalogFetch>? fetched;
    private McpRuntimeState state;
    private string? diagnostic;
    private (string Reason, DateTimeOffset At)? lastFailure;
    /// <summary>
    /// While Until lies in the future, ConnectAsync fails at once with Reason.
    /// DateTimeOffset.MaxValue means the block holds until Retry clears it.
    /// </summary>
    private (string Reason, DateTimeOffset Until)? blocked;
    /// <summary>
    /// Offered counts the tools that passed the filter, Defined counts those in the offer before
    /// filtering.
    /// </summary>
    private (int Offered, int Defined) toolCounts;

    /// <summary>
    /// Shared across all runtimes, so each instance receives a distinct Instance number.
    /// </summary>
    private static long instances;
    /// <summary>
    /// Advanced once when a connection comes up and again when it ends or reports a disconnect.
    /// Callbacks compare it with the value captured at connection time and do nothing once it has
    /// moved.
    /// </summary>
    private long epoch;
    /// <summary>
    /// A single increasing counter for every catalog revision, so the revisions of tools,
    /// resources, templates and prompts never repeat across connections.
    /// </summary>
    private long catalogRevision;
    /// <summary>
    /// A bitmask of McpCatalogKind still to be listed again. Notifications OR kinds into it, and
    /// the attempt loop swaps it to zero before relisting.
    /// </summary>
    private int dirty;
    private int rootsDirty;
    /// <summary>
    /// This and the following ints are used as booleans (0 or 1) so they can be set from any thread
    /// and consumed atomically with Interlocked.Exchange.
    /// </summary>
    private int filterDirty;
    private int disposed;
    private int retryRequested;
    private int consentLost;
    /// <summary>
    /// Consecutive failed attempts, which drive the backoff. It is reset on a successful connection
    /// or on Retry.
    /// </summary>
    private int failures;
    private ConsentSubject? awaitingSubject;
    private bool offering;
    /// <summary>
    /// Versioned: only a filter with a higher Version than the stored one replaces it.
    /// </summary>
    private McpToolFilter filter;

    /// <summary>
    /// Wires the helper objects around the definition and starts the loop last, so every field is
    /// assigned before RunAsync can read it.
    /// </summary>
    internal McpServerRuntime(
        PluginContext context,
        McpOAuthCoordinator oauth,
        IPluginToolSourceRegistration source,
        McpResourceService resources,
        McpCatalogCache cache,
        McpRuntimeDefinition definition,
        McpToolFilter? filter = null,
        Action? changed = null,
        McpConsent? consent = null,
        McpNotices? notices = null,
        McpServerLog? log = null)
    {
        this.context = context;
        this.oauth = oauth;
        this.source = source;
        this.resources = resources;
        this.cache = cache;
        Definition = definition;
        this.filter = filter ?? McpToolFilter.All;
        this.changed = changed ?? (() => { });
        this.consent = consent;
        this.notices = notices;
        // Credentials are scoped to the server's identity together with its account.
        CredentialScope = new McpCredentialScope(definition.Identity, definition.AccountId);
        roots = new McpRoots(context.Files, context.Sessions, definition.Owner);
        McpClientCapabilities client = definition.Client ?? McpClientCapabilities.Default;
        clientRequests = new McpClientRequests(client, roots);
        // Log entries go to the tool source's log, progress to the resource service, and, when a
        // server log is supplied, to that log as well.
        diagnostics = new McpDiagnostics(
            (entries, token) => source.AppendLogAsync(definition.Key, entries, token),
            (operation, progress) => resources.OnProgress(definition, operation, progress),
            ghosted: null,
            log is null
                ? null
                : entry => log.Append(definition.Identity, definition.Owner, definition.ProjectId, entry),
            definition.LogLabel);
        // A sampling handler is registered only when the client capabilities advertise sampling.
        // Requests are answered with the conversation's selected model route.
        if (client.Sampling)
        {
            McpSampling sampling = new(
                context.Models,
                context.Inference,
                context.Prompts,
                new McpSamplingOwner(
                    ServerName,
                    definition.ProjectId,
                    client.SamplingTools,
                    SelectedRouteAsync,
                    token => McpSampling.ReadTokenCapAsync(context.Settings, token)),
                (level, text) => diagnostics.Log("client", level, text));
            clientRequests.Handle("sampling/createMessage", sampling.HandleAsync);
        }
        // Created before elicitation because elicitation takes this token, and the token stops
        // pending prompts when the runtime is disposed.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(context.Lifetime);
        if (clientRequests.Capabilities.Elicitation)
        {
            elicitation = new McpElicitation(context.Prompts, context.Browser, ServerName, definition.ProjectId,
                lifetime.Token);
            elicitation.Register(clientRequests);
        }
        // Started with CancellationToken.None so the loop always runs and observes the lifetime
        // token itself.
        loop = Task.Run(RunAsync, CancellationToken.None);
    }

    public McpRuntimeDefinition Definition { get; }
    internal McpDiagnostics Diagnostics => diagnostics;
    internal McpCredentialScope CredentialScope { get; }
    /// <summary>
    /// Read without the lock. It may still be the catalogs seeded from the cache, which carry no
    /// connection.
    /// </summary>
    public McpRuntimeCatalogs Catalogs => Volatile.Read(ref catalogs);
    internal long Instance { get; } = Interlocked.Increment(ref instances);

    internal McpRuntimeState State
    {
        get { lock (gate) return state; }
    }

    internal string? Diagnostic
    {
        get { lock (gate) return diagnostic; }
    }

    internal (string Reason, DateTimeOffset At)? LastFailure
    {
        get { lock (gate) return lastFailure; }
    }

    internal (int Offered, int Defined) ToolCounts
    {
        get { lock (gate) return toolCounts; }
    }

    internal bool OffersTools
    {
        get { lock (gate) return offering; }
    }

    internal McpToolFilter Filter
    {
        get { lock (gate) return filter; }
    }

    internal ConsentSubject? AwaitingSubject => Volatile.Read(ref awaitingSubject);

    private string ServerName => Definition.DisplayName;

    /// <summary>
    /// Three effects: during preparation the flag ends the wait for a fix, while serving it clears
    /// the retry block and refetches the catalog, and cancelling the attempt drops any open
    /// connection.
    /// </summary>
    internal void Retry()
    {
        Volatile.Write(ref retryRequested, 1);
        CancelAttempt();
        _ = Wake();
    }

    /// <summary>
    /// A filter with a version no newer than the stored one is ignored, so a late update with
    /// version 2 after version 3 changes nothing. When SameRules reports true, the new filter is
    /// stored without republishing the offer. Otherwise the loop is woken to republish.
    /// </summary>
    internal void SetFilter(McpToolFilter next)
    {
        bool ruleChange;
        lock (gate)
        {
            if (next.Version <= filter.Version)
            {
                return;
            }
            ruleChange = filter.SameRules(next);
            filter = next;
            if (ruleChange)
            {
                return;
            }
        }
        Volatile.Write(ref filterDirty, 1);
        _ = Wake();
    }

    /// <summary>
    /// The attempt loop refreshes the roots and notifies the server only when that refresh reports
    /// a change.
    /// </summary>
    internal void RootsMayHaveChanged()
    {
        Volatile.Write(ref rootsDirty, 1);
        _ = Wake();
    }

    /// <summary>
    /// Returns ready catalogs at once. Otherwise it fails immediately with a not-executed error
    /// when the runtime is disposed, awaits consent or is blocked after a failure. Failing that, it
    /// joins the shared demand and wakes the loop to connect.
    /// </summary>
    public async Task<McpRuntimeCatalogs> ConnectAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource<McpRuntimeCatalogs> waiter;
        lock (gate)
        {
            if (Volatile.Read(ref disposed) != 0)
            {
                throw NotExecuted($"{ServerName} has stopped for this conversation.");
            }
            McpRuntimeCatalogs current = Volatile.Read(ref catalogs);
            if (current.IsReady)
            {
                return current;
            }
            if (state == McpRuntimeState.AwaitingConsent)
            {
                throw NotExecuted(diagnostic ?? "Needs approval. Choose Allow in Settings, MCP servers.");
            }
            if (blocked is { } hold && hold.Until > DateTimeOffset.UtcNow)
            {
                // The wait is rounded up to whole seconds: a block ending 4.2 seconds from now
                // reads "It is tried again in 5 seconds." A sign-in block (MaxValue) shows only
                // its reason.
                string remaining = hold.Until == DateTimeOffset.MaxValue
                    ? hold.Reason
                    : $"{hold.Reason} It is tried again in {Math.Ceiling((hold.Until - DateTimeOffset.UtcNow).TotalSeconds):0} seconds.";
                throw NotExecuted(remaining);
            }
            // Concurrent callers share the same source. Continuations run asynchronously, so
            // completing it from the loop does not run callers' code on the loop.
            waiter = demand ??= new TaskCompletionSource<McpRuntimeCatalogs>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = Wake();
        // A caller's cancellation only abandons its own wait; the demand stays pending for others
        // and for the attempt already woken.
        return await waiter.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The handler's way to the server: checks the filter, connects on demand, then requires that
    /// the tool be both offered and live with an unchanged input schema.
    /// </summary>
    private async Task<McpConnection> ToolConnectionAsync(string name, CancellationToken cancellationToken)
    {
        // A tool the filters have turned off since it was offered must not reach the server through a handler that is still held.
        if (!Filter.Allows(name))
        {
            throw NotExecuted($"The tool {name} of {ServerName} is excluded by its tool filters.");
        }
        McpRuntimeCatalogs loaded = await ConnectAsync(cancellationToken).ConfigureAwait(false);
        McpTool? offeredTool;
        McpTool? liveTool;
        lock (gate)
        {
            offeredTool = offered.GetValueOrDefault(name);
            liveTool = live?.GetValueOrDefault(name);
        }
        // The offered entry is missing once the offer was cleared or rebuilt without the tool. The
        // live entry is missing when the server stopped listing it or the connection ended after
        // ConnectAsync returned.
        if (offeredTool is null || liveTool is null)
        {
            throw NotExecuted(ServerName + " no longer offers the tool " + name + ".");
        }
        // The model proposed against the description and schemas the plan offered. A call with a changed schema would be checked against one the
        // model never saw, so its arguments are not accepted until the runtime is prepared again.
        if (liveTool.InputSchema.GetRawText() != offeredTool.InputSchema.GetRawText())
        {
            throw NotExecuted(ServerName + " changed the input of the tool " + name +
                              ". The new definition is offered when the conversation's servers are next prepared, such as after Retry on Settings, MCP servers.");
        }
        return loaded.Connection;
    }

    // These run on the connection's reader task, so they only set flags and wake the loop.
    private Task OnCatalogChanged(McpCatalogKind kind)
    {
        // OR accumulates kinds, so tools and prompts changing before the loop runs are both listed
        // again in one pass.
        Interlocked.Or(ref dirty, (int)kind);
        return Wake();
    }

    /// <summary>
    /// Completes synchronously so it fits the connection's event handler signatures. A full
    /// semaphore means a wake is already pending, and a disposed one means the runtime has stopped.
    /// </summary>
    private Task Wake()
    {
        try
        {
            signal.Release();
        }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the attempt under the lock and cancels outside it. An attempt that has just finished
    /// and disposed its source is tolerated.
    /// </summary>
    private void CancelAttempt()
    {
        CancellationTokenSource? current;
        lock (gate)
        {
            current = attempt;
        }
        try
        {
            current?.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A disabled definition publishes one idle snapshot and parks until the lifetime ends.
    /// Otherwise preparation and serving alternate; serving returns only when consent is lost,
    /// which sends the loop back to acquire it again.
    /// </summary>
    private async Task RunAsync()
    {
        if (Definition.Disabled)
        {
            // Stays until this conversation's servers are next prepared, so switching the project back on takes effect the next time one starts.
            try
            {
                await PublishAsync(ToolSourceState.Idle, [], "Turned off for this project.", lifetime.Token, McpRuntimeState.Disabled).ConfigureAwait(false);
                await Task.Delay(Timeout.Infinite, lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            return;
        }
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await PrepareAsync().ConfigureAwait(false);
                await ServeAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs however the loop ends, so a held consent watch never outlives the loop.
            await DisposeWatchAsync(Interlocked.Exchange(ref consentWatch, null)).ConfigureAwait(false);
        }
    }

    // Waits until the definition is valid and approved, then offers the cached catalog.
    private async Task PrepareAsync()
    {
        // Each pass clears any earlier retry, then tries the checks again. A configuration error
        // is a plain failure, while missing consent is reported as awaiting consent with an idle
        // source.
        while (true)
        {
            Volatile.Write(ref retryRequested, 0);
            string? failure = null;
            McpRuntimeState rich = McpRuntimeState.Failed;
            if (Definition.Config.Error is { } invalid)
            {
                failure = invalid;
            }
            else if (consent is not null && McpConsent.Requires(Definition) && consentWatch is null)
            {
                try
                {
                    // The opened callback stores the watch before its state is checked. A watch
                    // whose consent is still pending therefore stays in consentWatch, and the wait
                    // below watches its State.
                    consentWatch = await AcquireConsentAsync(consent, watch => consentWatch = watch).ConfigureAwait(false);
                }
                catch (McpConsentRequiredException required)
                {
                    // The offer waits for approval rather than spawning or connecting to a server the user did not approve.
                    failure = required.Message;
                    rich = McpRuntimeState.AwaitingConsent;
                    Notice("approval", required.Message);
                }
            }
            if (failure is null)
            {
                break;
            }
            await PublishAsync(
                rich == McpRuntimeState.AwaitingConsent ? ToolSourceState.Idle : ToolSourceState.Failed,
                [], failure, lifetime.Token, rich).ConfigureAwait(false);
            // Stops waiting on Retry or once the pending watch reports Granted, whose callback
            // wakes the loop. With a configuration error and no watch, only Retry ends the wait.
            while (Interlocked.Exchange(ref retryRequested, 0) == 0 && consentWatch?.State != ConsentState.Granted)
            {
                await signal.WaitAsync(lifetime.Token).ConfigureAwait(false);
            }
            // The watch that saw the grant is discarded, so the next pass acquires and accepts a
            // fresh one against the current fingerprint.
            await DisposeWatchAsync(Interlocked.Exchange(ref consentWatch, null)).ConfigureAwait(false);
        }
        // A consent loss recorded before this point belonged to the previous watch.
        Volatile.Write(ref consentLost, 0);
        // The first offer comes from the cache, not from a connection; no server is started or
        // contacted here.
        Task<McpCatalogFetch> started = cache.FetchAsync(Definition, diagnostics, fetched);
        fetched = started;
        McpCatalogFetch result = await started.WaitAsync(lifetime.Token).ConfigureAwait(false);
        // Forced because the last snapshot may have been a failure or idle one even when the tools
        // match the stored offer.
        await PublishCatalogAsync(result, force: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a cache fetch into an offer: seeds the catalogs if none are ready, records or clears
    /// the failure, and publishes tools only when they changed or force is set.
    /// </summary>
    private async Task PublishCatalogAsync(McpCatalogFetch fetch, bool force)
    {
        McpCachedCatalog? cached = fetch.Catalog;
        IReadOnlyList<McpTool> defined = cached?.Tools ?? [];
        // Set only when a stored catalog is offered although the latest fetch failed, so the offer
        // names the local time of the listing it relies on.
        string? note = fetch.Failure is { } why && cached is not null
            ? $"Offering the tools listed at {cached.FetchedAt.ToLocalTime():yyyy-MM-dd HH:mm}. The last fetch failed: {why}"
            : null;
        bool unchanged;
        lock (gate)
        {
            // Unchanged means the same count and, for each defined tool, an offered tool of the
            // same name with equal description and raw schema text. Offered a and b against a
            // defined a and a b with a new description gives false.
            unchanged = defined.Count == offered.Count && defined.All(tool => offered.TryGetValue(tool.Name, out McpTool? stored)
                && stored.Description == tool.Description && stored.InputSchema.GetRawText() == tool.InputSchema.GetRawText());
        }
        // Gives resources and prompts a readable catalog before any connection, with epoch 0, no
        // connection and fresh revisions for each list.
        if (!Volatile.Read(ref catalogs).IsReady && cached is not null)
        {
            Volatile.Write(ref catalogs, new McpRuntimeCatalogs(0, null, cached.Capabilities,
                Catalog(cached.Resources), Catalog(cached.Templates), Catalog(cached.Prompts)));
        }
        lock (gate)
        {
            // A sign-in requirement is not recorded as a failure; it is reported through the
            // awaiting-authentication state instead.
            if (cached is not null)
            {
                lastFailure = null;
            }
            else if (!fetch.SignInRequired && fetch.Failure is { } reason)
            {
                lastFailure = (reason, DateTimeOffset.UtcNow);
            }
        }
        // Without a stored catalog there is nothing to offer.
        if (cached is null)
        {
            McpRuntimeState absent = fetch.SignInRequired ? McpRuntimeState.AwaitingAuthentication : McpRuntimeState.Failed;
            if (fetch.SignInRequired && fetch.Failure is { } missing)
            {
                Notice("sign-in " + Definition.AccountId, missing);
            }
            lock (gate)
            {
                // Emptying the offer makes every handler still held by the model refuse its call
                // as no longer offered.
                offered = new Dictionary<string, McpTool>(StringComparer.Ordinal);
            }
            await PublishAsync(fetch.SignInRequired ? ToolSourceState.Idle : ToolSourceState.Failed, [], fetch.Failure, lifetime.Token, absent).ConfigureAwait(false);
            return;
        }
        // The offer is built from the stored catalog rather than the connection's, and the filter is applied when the tools are published, so
        // changing a filter does not reconnect the server.
        if (!unchanged || force)
        {
            lock (gate)
            {
                offered = defined.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
            }
            await PublishToolsAsync(note).ConfigureAwait(false);
        }
        else
        {
            // An unchanged offer keeps the published snapshot and only updates the state and its
            // note.
            SetState(McpRuntimeState.Ready, note);
        }
    }

    /// <summary>
    /// Builds the published tools from a snapshot of the offer and filter taken under the lock.
    /// Each handler resolves its connection only when called, so publishing never connects.
    /// </summary>
    private async Task PublishToolsAsync(string? note)
    {
        McpToolFilter current;
        McpTool[] defined;
        lock (gate)
        {
            defined = offered.Values.ToArray();
            current = filter;
        }
        // Each description is prefixed with the origin and the server's configured name. Only
        // stdio servers are marked read-only compatible.
        DiscoveredTool[] allowed = defined.Where(tool => current.Allows(tool.Name)).Select(tool => new DiscoveredTool(
            new AgentToolDefinition(
                tool.Name,
                $"{Definition.Origin}/{Definition.Config.Name}: {tool.Description}",
                tool.InputSchema,
                tool.OutputSchema,
                ToolEffect.ReadWrite,
                true,
                null)
            {
                ReadOnlyCompatible = Definition.Config.Type == "stdio",
                ProtectedResults = true
            },
            new McpToolHandler(token => ToolConnectionAsync(tool.Name, token), tool.Name))).ToArray();
        lock (gate)
        {
            // If seven tools are offered and the filter excludes two, the counts become (5, 7).
            toolCounts = (allowed.Length, defined.Length);
        }
        McpRuntimeState rich;
        lock (gate)
        {
            // Reports Connecting while no ready catalogs exist, since an offer from the cache does
            // not mean a connection is up.
            rich = Volatile.Read(ref catalogs).IsReady ? McpRuntimeState.Connected : McpRuntimeState.Connecting;
        }
        await PublishAsync(ToolSourceState.Offering, allowed, note, lifetime.Token, rich).ConfigureAwait(false);
    }

    // Waiting for the server. A wake either forces a reattempt or stands for a change that only needs the catalog offer revisited.
    private async Task ServeAsync()
    {
        // Flags are checked in priority order on every pass: a lost consent, then Retry, then a
        // filter change together with a pending demand, and only then a wait for the next wake.
        while (true)
        {
            // Clears the offer, reports awaiting consent, fails the waiters and returns so
            // RunAsync goes back through preparation to acquire consent again.
            if (Interlocked.Exchange(ref consentLost, 0) != 0)
            {
                string reason = consentWatch?.Withdrawn ?? "Needs approval. Choose Allow in Settings, MCP servers.";
                await DisposeWatchAsync(Interlocked.Exchange(ref consentWatch, null)).ConfigureAwait(false);
                lock (gate)
                {
                    offered = new Dictionary<string, McpTool>(StringComparer.Ordinal);
                }
                await PublishAsync(
                    ToolSourceState.Idle,
                    [],
                    reason,
                    lifetime.Token,
                    McpRuntimeState.AwaitingConsent).ConfigureAwait(false);
                FailWaiters(reason);
                return;
            }
            // Retry clears the backoff and refetches from the cache without forcing, so an
            // unchanged catalog only updates the state. The connection itself is opened only when
            // a caller demands it.
            if (Interlocked.Exchange(ref retryRequested, 0) != 0)
            {
                lock (gate)
                {
                    blocked = default;
                }
                Interlocked.Exchange(ref failures, 0);
                diagnostics.Log("client", ToolSourceLogLevel.Trace, "Retry was chosen: fetching the catalogs again.");
                Task<McpCatalogFetch> started = cache.FetchAsync(Definition, diagnostics, fetched);
                fetched = started;
                McpCatalogFetch result = await started.WaitAsync(lifetime.Token).ConfigureAwait(false);
                await PublishCatalogAsync(result, force: false).ConfigureAwait(false);
            }
            else
            {
                // Outside a connection a filter change republishes the offer, keeping the current
                // diagnostic as its note.
                if (Interlocked.Exchange(ref filterDirty, 0) != 0)
                {
                    await PublishToolsAsync(Diagnostic).ConfigureAwait(false);
                }
                bool pending;
                lock (gate)
                {
                    pending = demand is not null;
                }
                // After an attempt the loop re-checks every flag. A failed attempt has already
                // failed the demand, so the loop then waits instead of reconnecting at once.
                if (pending)
                {
                    await AttemptAsync().ConfigureAwait(false);
                }
                else
                {
                    await signal.WaitAsync(lifetime.Token).ConfigureAwait(false);
                }
            }
        }
    }

    // One connection to the server, kept until it ends or fails.
    private async Task AttemptAsync()
    {
        // Linked to the lifetime and stored as attempt, so Retry or a withdrawn consent can cancel
        // just this connection.
        CancellationTokenSource current = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        McpConnection? connection = null;
        Func<Task>? onDisconnected = null;
        Func<string, Task>? onUpdated = null;
        string? fault = null;
        bool signIn = false;
        bool closed = false;
        bool served = false;
        TimeSpan? hold = null;
        // The epoch value owned by this connection; zero until the connection is up.
        long reset = 0;
        try
        {
            lock (gate)
            {
                attempt = current;
            }
            try
            {
                try
                {
                    SetState(McpRuntimeState.Connecting, "Connecting.");
                    // The consent recheck runs inside this call, just before the server is
                    // contacted or launched.
                    connection = await OpenAsync(current.Token).ConfigureAwait(false);
                    diagnostics.Log(
                        "client",
                        ToolSourceLogLevel.Trace,
                        DescribeConnection(
                            Definition.Config,
                            connection.CarriesOrigin,
                            connection.ProtocolVersion,
                            connection.ServerInfoName,
                            connection.ServerInfoVersion));
                    // Cleared before the refresh, so a roots change arriving during the refresh is
                    // picked up by the loop below.
                    Volatile.Write(ref rootsDirty, 0);
                    await roots.RefreshAsync(current.Token).ConfigureAwait(false);
                    reset = Interlocked.Increment(ref epoch);
                    // The first pass lists every catalog kind.
                    Volatile.Write(ref dirty, (int)McpCatalogKind.All);
                    connection.CatalogChanged += OnCatalogChanged;
                    // Captures this connection's epoch, so a late disconnect from it cannot
                    // withdraw a newer connection's catalogs.
                    onDisconnected = () => DisconnectedAsync(reset);
                    connection.Disconnected += onDisconnected;
                    onUpdated = uri =>
                    {
                        // The reader task raises this notification, so the URI is only recorded here.
                        if (Interlocked.Read(ref epoch) == reset)
                        {
                            resources.OnResourceUpdated(Definition, uri);
                        }
                        return Task.CompletedTask;
                    };
                    connection.ResourceUpdated += onUpdated;
                    // Whether the resource service has restored its state onto this connection. A
                    // pass with no changes waits only after this has happened once.
                    bool restored = false;
                    long toolsRevision = 0;
                    McpRuntimeCatalogs published = new(reset, null, connection.Capabilities,
                        McpCatalog<McpResource>.Empty, McpCatalog<McpResourceTemplate>.Empty, McpCatalog<McpPrompt>.Empty);
                    IReadOnlyList<McpTool> defined = [];
                    // Each pass consumes the dirty, filter and roots flags, relists the changed
                    // kinds, publishes, completes waiters and then waits. The loop ends when the
                    // connection reports it has disconnected.
                    do
                    {
                        McpCatalogKind changed = (McpCatalogKind)Interlocked.Exchange(ref dirty, 0);
                        bool filterChanged = Interlocked.Exchange(ref filterDirty, 0) != 0;
                        // Refresh runs before the server is told, and the server is notified only
                        // when the refresh reports a change.
                        if (Interlocked.Exchange(ref rootsDirty, 0) != 0 && await roots.RefreshAsync(current.Token).ConfigureAwait(false))
                        {
                            await connection.NotifyRootsChangedAsync(current.Token).ConfigureAwait(false);
                        }
                        // A changed filter refilters the offer without another listing exchange over the existing connection.
                        if (filterChanged)
                        {
                            await PublishToolsAsync(null).ConfigureAwait(false);
                        }
                        // Continue jumps to the loop condition, so a disconnect during this wait
                        // ends the loop.
                        if (changed == McpCatalogKind.None && restored)
                        {
                            // Nothing changed since the last complete exchange: wait for the next wake.
                            await signal.WaitAsync(current.Token).ConfigureAwait(false);
                            continue;
                        }
                        if (changed.HasFlag(McpCatalogKind.Tools))
                        {
                            // Tools are listed directly rather than through LoadCatalogAsync, so a
                            // failed tool listing ends the attempt. The listing updates only the
                            // live tools and the cache, not the current offer, which handlers
                            // compare against.
                            defined = await connection.ListToolsAsync(current.Token).ConfigureAwait(false);
                            toolsRevision = Interlocked.Increment(ref catalogRevision);
                            lock (gate)
                            {
                                live = defined.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
                            }
                        }
                        if (changed.HasFlag(McpCatalogKind.Resources))
                        {
                            // The Resources flag relists both resources and resource templates.
                            published = published with
                            {
                                Resources = await LoadCatalogAsync(
                                    "Resources",
                                    connection.ListResourcesAsync,
                                    current.Token).ConfigureAwait(false),
                                Templates = await LoadCatalogAsync(
                                    "Resource templates",
                                    connection.ListResourceTemplatesAsync,
                                    current.Token).ConfigureAwait(false)
                            };
                        }
                        if (changed.HasFlag(McpCatalogKind.Prompts))
                        {
                            published = published with
                            {
                                Prompts = await LoadCatalogAsync(
                                    "Prompts",
                                    connection.ListPromptsAsync,
                                    current.Token).ConfigureAwait(false)
                            };
                        }
                        // A connection that ended while the catalogs were listed must not publish them.
                        if (connection.IsDisconnected)
                        {
                            // Caught below as a normal close only when this connection had already
                            // served once; before that it counts as a failure.
                            throw new EndOfStreamException();
                        }
                        if (!restored)
                        {
                            // Runs once per connection, after its first complete listing.
                            await resources.RestoreAsync(Definition, connection, current.Token).ConfigureAwait(false);
                            restored = true;
                        }
                        published = published with
                        {
                            Connection = connection
                        };
                        // Once the epoch has moved on, a newer connection owns the catalogs.
                        if (Interlocked.Read(ref epoch) == reset)
                        {
                            Volatile.Write(ref catalogs, published);
                        }
                        // Cached even when a listing failed; an empty tool list is cached too, because the server reported no tools.
                        await cache.SaveAsync(Definition, new McpCachedCatalog(
                            McpCatalogCache.Fingerprint(Definition.Config), DateTimeOffset.UtcNow,
                            connection.Capabilities, defined, published.Resources.Items, published.Templates.Items, published.Prompts.Items),
                            diagnostics, current.Token).ConfigureAwait(false);
                        // A catalog whose listing failed is reported in the state rather than claiming the server is fully connected.
                        string[] limited = new[] { published.Resources.Failure, published.Templates.Failure, published.Prompts.Failure }.OfType<string>().ToArray();
                        bool changedServer;
                        TaskCompletionSource<McpRuntimeCatalogs>? waiter;
                        lock (gate)
                        {
                            // True on the first pass of a connection and whenever the state moved
                            // away from Connected meanwhile; it gates clearing notices and the
                            // connection log line.
                            changedServer = state != McpRuntimeState.Connected;
                            // A connection that has come up has proven the configuration, whatever the last attempt before this one did.
                            lastFailure = null;
                            blocked = null;
                            // The demand is taken and cleared under the lock, so waiters are
                            // completed once, and later callers find the catalogs ready instead.
                            waiter = demand;
                            demand = null;
                        }
                        Interlocked.Exchange(ref failures, 0);
                        SetState(McpRuntimeState.Connected,
                            limited.Length == 0 ? null : "Connected. " + string.Join(" ", limited));
                        waiter?.TrySetResult(published);
                        // Marks that this connection has served at least once, which turns a later
                        // end of stream into a close rather than a failure.
                        served = true;
                        if (changedServer)
                        {
                            notices?.Clear(Definition.Identity);
                            diagnostics.Log(
                                "client",
                                ToolSourceLogLevel.Trace,
                                $"Connected to {ServerName} ({defined.Count} tools listed)");
                        }
                        // Change notifications go out only while this connection still owns the
                        // epoch.
                        if (Interlocked.Read(ref epoch) == reset)
                        {
                            NotifyCatalogs(changed, toolsRevision, published);
                        }
                        // Woken by notifications, a filter or roots change, or the disconnect
                        // callback.
                        await signal.WaitAsync(current.Token).ConfigureAwait(false);
                    }
                    while (!connection.IsDisconnected);
                    closed = true;
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException) when (current.IsCancellationRequested)
                {
                    // Retry or withdrawn consent cancelled this attempt.
                }
                catch (McpConsentChangedException)
                {
                    Volatile.Write(ref consentLost, 1);
                }
                catch (EndOfStreamException) when (connection is { IsDisconnected: true } && served)
                {
                    // The connection ended after it had served; the next use connects again.
                    closed = true;
                }
                catch (McpAuthenticationRequiredException required) when (Definition.Config.Error is null)
                {
                    // A missing or stale token stops with one sign-in offer.
                    signIn = true;
                    fault = required.Message;
                    Notice("sign-in " + Definition.AccountId, required.Message);
                }
                catch (Exception failure)
                {
                    // For a stdio server whose stream closed, the server's own error output
                    // usually explains why, so up to StandardErrorWait is spent collecting it.
                    string? detail = Definition.Config.Type == "stdio" && McpFailureText.IsClosed(failure)
                        ? await diagnostics.StandardErrorSummaryAsync(StandardErrorWait).ConfigureAwait(false)
                        : null;
                    // Catalog exceptions keep their own message; other failures are described with
                    // secrets redacted and the error output appended when one was collected.
                    fault = failure is McpCatalogException ? failure.Message : McpFailureText.Describe(failure, diagnostics.Redact, detail);
                    diagnostics.Log(
                        "client",
                        ToolSourceLogLevel.Error,
                        $"Connection failed ({McpFailureText.TypeChain(failure)}): {McpFailureText.Describe(failure, diagnostics.Redact, detail)}");
                    // Only 429 and 503 rejections carry a server-requested delay into the backoff.
                    hold = failure is McpHttpRejectedException { StatusCode: HttpStatusCode.TooManyRequests
                        or HttpStatusCode.ServiceUnavailable } rejected ? rejected.RetryAfter : null;
                }
            }
            finally
            {
                // Advancing the epoch makes every callback of this connection stale before its
                // catalogs are withdrawn.
                Interlocked.Increment(ref epoch);
                WithdrawCatalogs();
                if (connection is not null)
                {
                    // Handlers are detached before disposal so the disposed connection cannot
                    // reach this runtime.
                    connection.CatalogChanged -= OnCatalogChanged;
                    if (onDisconnected is not null)
                    {
                        connection.Disconnected -= onDisconnected;
                    }
                    if (onUpdated is not null)
                    {
                        connection.ResourceUpdated -= onUpdated;
                    }
                    await connection.DisposeAsync().ConfigureAwait(false);
                }
                lock (gate)
                {
                    // Clearing live makes held handlers refuse calls until a new connection lists
                    // tools again.
                    attempt = null;
                    live = null;
                }
            }
            if (fault is not null)
            {
                // Backoff doubles per consecutive fault: one, two, four, eight, sixteen seconds,
                // then 30 from the sixth fault on. A Retry-After of 120 seconds raises a
                // two-second wait to 120; one of 3600 is capped at 600.
                double seconds = Math.Min(30, Math.Pow(2, Math.Min(Interlocked.Increment(ref failures) - 1, 5)));
                if (hold is { } delay)
                {
                    seconds = Math.Max(seconds, Math.Min(delay.TotalSeconds, MaxRetryAfter.TotalSeconds));
                }
                // A sign-in failure blocks without an expiry, so callers are not sent into
                // repeated sign-in prompts.
                DateTimeOffset until = signIn
                    ? DateTimeOffset.MaxValue
                    : DateTimeOffset.UtcNow.AddSeconds(seconds);
                lock (gate)
                {
                    blocked = (fault, until);
                    if (!signIn)
                    {
                        lastFailure = (fault, DateTimeOffset.UtcNow);
                    }
                }
                SetState(signIn ? McpRuntimeState.AwaitingAuthentication : McpRuntimeState.Failed, fault);
                // Every caller waiting on this attempt receives the same fault as a not-executed
                // error.
                FailWaiters(fault);
            }
            else
            {
                // No fault means the attempt was cancelled, consent changed or the connection
                // closed; the next demand connects again.
                SetState(McpRuntimeState.Ready, closed ? "The connection closed. The next use connects again." : null);
            }
        }
        finally
        {
            // Disposed only after attempt was cleared under the lock, and CancelAttempt tolerates
            // a source disposed in between.
            current.Dispose();
        }
    }

    /// <summary>
    /// Takes the demand under the lock and fails it outside, so a later ConnectAsync starts a new
    /// demand instead of reusing a failed one.
    /// </summary>
    private void FailWaiters(string reason)
    {
        TaskCompletionSource<McpRuntimeCatalogs>? waiter;
        lock (gate)
        {
            waiter = demand;
            demand = null;
        }
        waiter?.TrySetException(NotExecuted(reason));
    }

    /// <summary>
    /// The change callback runs outside the lock, so it can read the state properties without
    /// deadlocking.
    /// </summary>
    private void SetState(McpRuntimeState next, string? reason)
    {
        lock (gate)
        {
            state = next;
            diagnostic = reason;
        }
        changed();
    }

    /// <summary>
    /// The reason is logged only when the notices report it as first for this identity, kind,
    /// project and reason, so repeats are logged once; without notices it is always logged.
    /// </summary>
    private void Notice(string kind, string reason)
    {
        if (notices?.First(Definition.Identity, kind + " " + Definition.ProjectId + " " + reason) ?? true)
        {
            diagnostics.Log("client", ToolSourceLogLevel.Trace, reason);
        }
    }

    private static async Task DisposeWatchAsync(McpConsentWatch? watch)
    {
        if (watch is not null)
        {
            await watch.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the current fingerprint and opens a watch on it. A decision other than Granted throws,
    /// with the watch already stored through opened; a grant is accepted and confirmed by a
    /// refresh, and on a mismatch the watch is dropped and the loop starts over.
    /// </summary>
    private async Task<McpConsentWatch> AcquireConsentAsync(McpConsent consent, Action<McpConsentWatch> opened)
    {
        CancellationToken cancellationToken = lifetime.Token;
        while (true)
        {
            McpFingerprint fingerprint = await consent.FingerprintAsync(Definition, cancellationToken).ConfigureAwait(false);
            McpConsentWatch watch = await consent.WatchAsync(Definition, fingerprint, (current, state) =>
            {
                // A grant only wakes the loop, which ends the preparation wait on the pending
                // watch.
                if (state == ConsentState.Granted)
                {
                    _ = Wake();
                    return;
                }
                // Changes before Accept are ignored; the acquisition path itself reports a consent
                // that is not granted.
                if (!current.Accepted)
                {
                    return;
                }
                // An accepted consent that is declined or undecided again withdraws the watch,
                // marks consent lost and cancels any attempt, so no call reaches the server.
                current.Withdraw(state == ConsentState.Declined ? NotAllowed : "Needs approval. Choose Allow in Settings, MCP servers.");
                Volatile.Write(ref consentLost, 1);
                CancelAttempt();
                _ = Wake();
            }, cancellationToken).ConfigureAwait(false);
            opened(watch);
            if (watch.State != ConsentState.Granted)
            {
                // Lets the settings surface show which subject still needs a decision; cleared
                // once consent is granted.
                Volatile.Write(ref awaitingSubject, watch.Subject);
            }
            if (watch.State == ConsentState.Declined)
            {
                throw new McpConsentRequiredException(NotAllowed);
            }
            if (watch.State == ConsentState.Undecided)
            {
                throw new McpConsentRequiredException("Needs approval. Choose Allow in Settings, MCP servers.");
            }
            Volatile.Write(ref awaitingSubject, null);
            watch.Accept();
            // Refreshing after Accept catches a decision that changed between the first read and
            // the acceptance.
            if (await watch.RefreshAsync(cancellationToken).ConfigureAwait(false) == ConsentState.Granted)
            {
                return watch;
            }
            await watch.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called before each contact or launch: a fingerprint that no longer matches the accepted one,
    /// or a consent no longer granted, stops the attempt with McpConsentChangedException. Without a
    /// watch or consent service nothing is checked.
    /// </summary>
    private async Task RecheckConsentAsync(CancellationToken cancellationToken)
    {
        McpConsentWatch? watch = consentWatch;
        if (watch is null || consent is null)
        {
            return;
        }
        bool changedConsent = (await consent.FingerprintAsync(Definition, cancellationToken).ConfigureAwait(false)).Value != watch.Fingerprint.Value
            || await watch.RefreshAsync(cancellationToken).ConfigureAwait(false) != ConsentState.Granted;
        if (changedConsent)
        {
            throw new McpConsentChangedException();
        }
    }

    // The catalogs of a connection that has ended are no longer ready; what they listed stays readable.
    private void WithdrawCatalogs()
    {
        McpRuntimeCatalogs current = Volatile.Read(ref catalogs);
        // Written only when a connection is set, leaving the listed items and their revisions as
        // they were.
        if (current.Connection is not null) Volatile.Write(ref catalogs, current with { Connection = null });
    }

    private async Task DisconnectedAsync(long expectedEpoch)
    {
        // A notification from a connection that has already been replaced must not withdraw the newer one's catalogs.
        if (Interlocked.CompareExchange(ref epoch, expectedEpoch + 1, expectedEpoch) != expectedEpoch)
        {
            return;
        }
        WithdrawCatalogs();
        await Wake().ConfigureAwait(false);
    }

    /// <summary>
    /// Tools use the revision taken when they were relisted; the Resources flag reports resources
    /// and templates together.
    /// </summary>
    private void NotifyCatalogs(McpCatalogKind changed, long toolsRevision, McpRuntimeCatalogs loaded)
    {
        if (changed.HasFlag(McpCatalogKind.Tools))
        {
            resources.OnCatalogChanged(Definition, "tools", toolsRevision);
        }
        if (changed.HasFlag(McpCatalogKind.Resources))
        {
            resources.OnCatalogChanged(Definition, "resources", loaded.Resources.Revision);
            resources.OnCatalogChanged(Definition, "templates", loaded.Templates.Revision);
        }
        if (changed.HasFlag(McpCatalogKind.Prompts))
        {
            resources.OnCatalogChanged(Definition, "prompts", loaded.Prompts.Revision);
        }
    }

    /// <summary>
    /// Each call takes a fresh revision from the shared counter.
    /// </summary>
    private McpCatalog<T> Catalog<T>(IReadOnlyList<T> items) =>
        new(Interlocked.Increment(ref catalogRevision), items, null);

    /// <summary>
    /// A McpCatalogException becomes an empty catalog carrying a failure text, so one unavailable
    /// list does not end the connection; other exceptions still propagate.
    /// </summary>
    private async Task<McpCatalog<T>> LoadCatalogAsync<T>(
        string label,
        Func<CancellationToken, Task<IReadOnlyList<T>>> list,
        CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<T> items = await list(cancellationToken).ConfigureAwait(false);
            return new McpCatalog<T>(Interlocked.Increment(ref catalogRevision), items, null);
        }
        catch (McpCatalogException unavailable)
        {
            diagnostics.Log("client", ToolSourceLogLevel.Warning, label + " are unavailable: " + unavailable.Message);
            return new McpCatalog<T>(Interlocked.Increment(ref catalogRevision), [], label + " are unavailable: " + unavailable.Reason + ".");
        }
    }

    internal static string DescribeConnection(
        McpServerConfig config,
        bool streamable,
        string? protocolVersion,
        string? serverName,
        string? serverVersion)
    {
        string transport = config.Type == "stdio" ? "stdio" : streamable ? "Streamable HTTP" : "legacy HTTP+SSE";
        string endpoint = config.Url is { } url
            ? ", endpoint " + url.Scheme + "://" + url.Authority + url.AbsolutePath
            : string.Empty;
        return $"Initialized the MCP session: protocolVersion {protocolVersion}, server {serverName ?? "(unnamed)"} {serverVersion ?? "(no version)"}, transport {transport}{endpoint}";
    }

    /// <summary>
    /// Supplies RecheckConsentAsync as the check that runs right before the server is contacted or
    /// launched.
    /// </summary>
    private Task<McpConnection> OpenAsync(CancellationToken cancellationToken) =>
        OpenAsync(context, oauth, Definition, CredentialScope, diagnostics, clientRequests, RecheckConsentAsync, cancellationToken);

    /// <summary>
    /// HTTP servers get a web client and transport routed through the OAuth coordinator. Stdio
    /// servers are launched as a session-scoped process with resolved environment values and a
    /// per-server temporary directory.
    /// </summary>
    internal static async Task<McpConnection> OpenAsync(
        PluginContext context,
        McpOAuthCoordinator oauth,
        McpRuntimeDefinition definition,
        McpCredentialScope scope,
        McpDiagnostics diagnostics,
        McpClientRequests clientRequests,
        Func<CancellationToken, Task> beforeLaunch,
        CancellationToken cancellationToken)
    {
        McpServerConfig config = definition.Config;
        string name = definition.DisplayName;
        if (config.Type != "stdio")
        {
            // The consent check runs before any request leaves for the server.
            await beforeLaunch(cancellationToken).ConfigureAwait(false);
            // The client itself has no timeout; the configured timeouts are handed to the
            // connection.
            IWebClient web = await context.Web.CreateClientAsync(
                new WebClientOptions(false, Timeout.InfiniteTimeSpan, null, null),
                cancellationToken).ConfigureAwait(false);
            try
            {
                McpHttpTransport transport = await McpHttpTransport.CreateAsync(
                    web,
                    config,
                    (request, token) => SendObservedAsync(oauth, web, config, scope, diagnostics, request, token),
                    cancellationToken,
                    endpoint => oauth.AllowsLegacyEndpoint(scope, config, endpoint),
                    diagnostics.Redact,
                    true,
                    text => diagnostics.Log("client", ToolSourceLogLevel.Trace, text)).ConfigureAwait(false);
                return await McpConnection.ConnectAsync(
                    transport, config.Timeouts, context.Plugin.Version, cancellationToken, name, clientRequests, diagnostics).ConfigureAwait(false);
            }
            catch
            {
                await web.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        // Each environment value is resolved through the secure store, and the pair is registered
        // so logs show the configured form instead of the resolved one.
        McpSecretResolver secrets = new(context.SecureStore);
        Dictionary<string, string> environment = new(StringComparer.Ordinal);
        foreach ((string key, string value) in config.Environment)
        {
            environment[key] = await secrets.ResolveAsync(scope, value, cancellationToken).ConfigureAwait(false);
            diagnostics.AddResolved(value, environment[key]);
        }
        // A directory per server name under the shared temporary store; the temporary and npm
        // cache variables point into it.
        string temporary = Path.Combine(
            await context.DataStore.GetSharedTemporaryDirectoryAsync(cancellationToken).ConfigureAwait(false),
            config.Name);
        environment["TMPDIR"] = temporary;
        environment["npm_config_cache"] = Path.Combine(temporary, "npm-cache");
        // A match on the name, the command or an argument, case-insensitively, adds two more paths
        // under the same temporary directory.
        if (config.Name.Equals("ketch", StringComparison.OrdinalIgnoreCase)
            || config.Command.Contains("ketch", StringComparison.OrdinalIgnoreCase)
            || config.Arguments.Any(arg => arg.Contains("ketch-cli", StringComparison.OrdinalIgnoreCase)))
        {
            environment["XDG_CACHE_HOME"] = Path.Combine(temporary, "cache");
            environment["KETCH_TAGS_PATH"] = Path.Combine(temporary, "tags.db");
        }
        // Every conversation, a project's own included, starts its servers in its session scope (a project scope takes a
        // project's id and no shared temporary store).
        HostScopeTarget target = new(HostScopeKind.Session, definition.Owner.Id);
        ProcessStartRequest start = new(
            config.Command,
            config.Arguments,
            definition.Directory,
            target,
            ProcessIoMode.Pipes,
            environment,
            null)
        {
            SharedTemporaryStoreName = config.Name
        };
        // Checked after secrets are resolved and just before the process starts, so a consent
        // change during resolution stops the launch.
        await beforeLaunch(cancellationToken).ConfigureAwait(false);
        IProcessSession process;
        try
        {
            process = await context.Processes.StartAsync(start, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw new McpProcessStartException(config.Command, error);
        }
        return await McpConnection.ConnectAsync(
            new McpStdioTransport(process, diagnostics.CaptureAsync),
            config.Timeouts,
            context.Plugin.Version,
            cancellationToken,
            name,
            clientRequests,
            diagnostics).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends through the OAuth coordinator, passing a flag that is false only for DELETE requests.
    /// Whatever credentials went out are registered for redaction even when the send throws.
    /// </summary>
    private static async Task<HttpResponseMessage> SendObservedAsync(
        McpOAuthCoordinator oauth,
        IWebClient web,
        McpServerConfig config,
        McpCredentialScope scope,
        McpDiagnostics diagnostics,
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            return await oauth.SendAsync(web, config, scope, request, cancellationToken, request.Method != HttpMethod.Delete, diagnostics)
                .ConfigureAwait(false);
        }
        finally
        {
            // Whatever credentials went out are redacted from the logs.
            diagnostics.AddSecret(request.Headers.Authorization?.Parameter);
            // For every configured header, each value actually sent is registered as the resolved
            // form of the configured value.
            foreach ((string header, string value) in config.Headers)
            {
                if (request.Headers.TryGetValues(header, out IEnumerable<string>? sent))
                {
                    foreach (string resolved in sent)
                    {
                        diagnostics.AddResolved(value, resolved);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the model of the owning session; a missing session yields a null model.
    /// </summary>
    private Task<ModelRoute> SelectedRouteAsync(CancellationToken cancellationToken) =>
        McpSampling.SelectedRouteAsync(
            Definition.Owner,
            async (id, token) => (await context.Sessions.GetSessionAsync(id, token).ConfigureAwait(false))?.Model,
            cancellationToken);

    private static AgentToolExecutionException NotExecuted(string reason) =>
        new(reason, ToolExecutionDisposition.NotExecuted);

    private async ValueTask PublishAsync(
        ToolSourceState state,
        IReadOnlyList<DiscoveredTool> tools,
        string? diagnostic,
        CancellationToken cancellationToken,
        McpRuntimeState? rich = null)
    {
        // After disposal or host shutdown nothing is published, so no snapshot can follow the
        // source's removal.
        if (Volatile.Read(ref disposed) != 0 || context.Lifetime.IsCancellationRequested) return;

        // Record owner drives ProjectScoped vs ConversationOwned.
        SessionSnapshot? owner = await context.Sessions.GetSessionAsync(Definition.Owner.Id, cancellationToken).ConfigureAwait(false);
#pragma warning disable CS0618
        var snapshot = new ToolSourceSnapshot(
            Definition.Key,
            new ToolSourceScope(
                owner?.Kind == ConversationKind.Project
                    ? ToolSourceScopeKind.ProjectScoped
                    : ToolSourceScopeKind.ConversationOwned,
                Definition.Owner.Id),
            state, tools, diagnostic)
        {
            Actions = [],
            DisplayName = Definition.LogLabel,
            ControlKey = Definition.Identity,
            Status = McpManagement.Status(rich ?? state switch
            {
                ToolSourceState.Offering => McpRuntimeState.Connected,
                ToolSourceState.Loading => McpRuntimeState.Connecting,
                ToolSourceState.Failed => McpRuntimeState.Failed,
                _ => McpRuntimeState.Disconnected
            })
        };
#pragma warning restore CS0618

        await source.PublishAsync(snapshot, cancellationToken).ConfigureAwait(false);
        // Set after the publish succeeds, so OffersTools reflects what the source actually holds.
        lock (gate) offering = state == ToolSourceState.Offering;
        SetState(rich ?? state switch
        {
            ToolSourceState.Offering => McpRuntimeState.Connected,
            ToolSourceState.Loading => McpRuntimeState.Connecting,
            ToolSourceState.Failed => McpRuntimeState.Failed,
            _ => McpRuntimeState.Disconnected
        }, diagnostic);
    }

    /// <summary>
    /// Runs once, guarded by Interlocked.Exchange. It cancels the lifetime, removes the source,
    /// waits for the loop and only then fails waiters and disposes helpers.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        lock (gate) state = McpRuntimeState.Stopping;
        changed();
        await lifetime.CancelAsync().ConfigureAwait(false);
        await source.RemoveAsync(Definition.Key).ConfigureAwait(false);
        // Waiting for the loop ensures no attempt still uses the diagnostics, elicitation or
        // semaphore disposed below.
        await loop.ConfigureAwait(false);
        FailWaiters($"{ServerName} has stopped for this conversation.");
        await diagnostics.DisposeAsync().ConfigureAwait(false);
        if (elicitation is not null)
        {
            await elicitation.DisposeAsync().ConfigureAwait(false);
        }
        lifetime.Dispose();
        // Disposed last; a Wake arriving afterwards hits the disposed semaphore and is ignored.
        signal.Dispose();
    }
}
