/*
 * Hosts the plugin panels for one dock placement, mounting them through an attached renderer and
 * publishing what is shown, the panel catalog and the icons to change subscribers. A plugin
 * generation's open request goes through Accessor to the dock whose placement matches the target
 * surface. A caller that cannot receive callbacks yet has its request staged as a StartupIntent;
 * any other request runs OpenAcceptedAsync, which creates or reuses a Panel and then mounts it in
 * ActivateUnderTransitionAsync. The gate lock guards all shared state in short synchronous
 * sections, and the transitions semaphore lets only one open, activation, retry, failure report,
 * close or dispose run at a time. Notify holds back change signals while a transition runs and
 * sends one only when the observable DockShown state differs from the last one sent.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Session;
using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>An independent left or right host owned by the shell composition root.</summary>
public sealed partial class PluginDockHost : IChangeNotifier, IAsyncDisposable
{
    /// <summary>
    /// Transition turnstile with a single slot. Every mount, unmount and activation runs while
    /// holding it, and EnterTransitionAsync/ExitTransition also set the transitioning flag that
    /// holds back Notify.
    /// </summary>
    private readonly SemaphoreSlim transitions = new(1, 1);
    /// <summary>
    /// Serializes ToggleAsync calls only, so a toggle's check for an open panel and the close or
    /// open that follows cannot interleave with another toggle.
    /// </summary>
    private readonly SemaphoreSlim iconToggles = new(1, 1);
    /// <summary>
    /// Guards the panel collections, current, sent, renderer, active, published, disposed,
    /// transitioning and selections; it is never held across an await.
    /// </summary>
    private readonly object gate = new();
    private readonly string placement;
    private readonly PluginPublicationState publication;
    private readonly PluginSurfaceScopes scopes;
    private readonly ISessionsView sessions;
    private readonly ILogger logger;
    /// <summary>
    /// Panels keyed by panel id. OpenAcceptedAsync reuses a panel that has the same target, so each
    /// target has at most one panel, and lookups by target scan the values.
    /// </summary>
    private readonly Dictionary<Guid, Panel> panels = [];
    /// <summary>
    /// Ids in the order their panels were created; Publish builds the snapshot list in this order.
    /// </summary>
    private readonly List<Guid> shownOrder = [];
    /// <summary>
    /// Ids of non-tabless panels by how recently they were selected, with the most recent last;
    /// ForgetPanel uses the last id when the active panel is removed.
    /// </summary>
    private readonly List<Guid> recentOrder = [];
    /// <summary>
    /// Remembers each non-tabless target that was opened, with its generation, so Icons can still
    /// list it after the catalog drops it, as long as the same generation can still mount it.
    /// </summary>
    private readonly Dictionary<ContributionKey, SeenIcon> seenIcons = [];
    /// <summary>
    /// Startup intents from callers that could not receive callbacks; an intent removes itself on
    /// disposal, and DisposeAsync drains the rest.
    /// </summary>
    private readonly List<StartupIntent> staged = [];
    private ImmutableArray<PluginPanelSnapshot> current = [];
    /// <summary>
    /// Last state for which a change signal was sent; Notify compares each new state against it to
    /// drop duplicates.
    /// </summary>
    private DockShown sent = new(default, 0, default, default);
    private IPluginPanelRenderer? renderer;
    private Panel? active;
    /// <summary>
    /// Local copy of the publication snapshot, starting empty; OnChangedAsync replaces it only with
    /// a higher revision.
    /// </summary>
    private PluginPublication published = PluginPublication.Empty;
    private PluginPublication Published
    {
        get
        {
            lock (gate)
                return published;
        }
    }
    private bool disposed;
    private bool transitioning;
    /// <summary>
    /// Counts selections of non-tabless panels; it is part of DockShown, so selecting the
    /// already-active panel again still produces a signal.
    /// </summary>
    private long selections;
    private readonly ChangeSignal changes = new("PluginDockHost", null);
    /// <summary>
    /// Runs OnChangedAsync when publication or scopes change; public entry points await EnsureAsync
    /// on it before acting.
    /// </summary>
    private readonly ChangeObservation observation;

    public PluginDockHost(string placement, PluginPublicationState publication,
        PluginSurfaceScopes scopes, ISessionsView sessions, ILogger logger)
    {
        // Only placements listed in PluginDockPlacement.All are accepted; Resolve and Catalog
        // compare surfaces against this value.
        if (!PluginDockPlacement.All.Contains(placement))
            throw new ArgumentException(
                "The dock placement is not one the shell hosts.", nameof(placement));
        this.placement = placement;
        this.publication = publication;
        this.scopes = scopes;
        this.sessions = sessions;
        this.logger = logger;
        observation = new(OnChangedAsync, [publication, scopes]);
    }

    public string Placement => placement;
    public long Selections
    {
        get
        {
            lock (gate)
                return selections;
        }
    }

    public Task<IReadOnlyList<PluginPanelSnapshot>> GetSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        // The snapshot is returned synchronously; the token is only checked once, before the read.
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
            return Task.FromResult<IReadOnlyList<PluginPanelSnapshot>>(current);
    }

    public async Task<ImmutableArray<PluginPanelCatalogEntry>> GetCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        // The catalog reads a fresh publication snapshot instead of the local published copy, so
        // it can be newer than what Resolve sees.
        var snapshot = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return Catalog(snapshot);
    }

    /// <summary>
    /// Builds one entry for each surface, of each startup candidate, whose placement equals this
    /// dock's. The target key pairs the candidate's plugin id with the surface id, and the tabless
    /// flag is copied from the surface.
    /// </summary>
    private ImmutableArray<PluginPanelCatalogEntry> Catalog(PluginPublication snapshot) =>
        // Catalog availability comes only from a published startup-completion projection.
        [.. snapshot.StartupLayout.Candidates.SelectMany(candidate =>
            candidate.Layout.Surfaces.Where(surface => surface.Placement == placement)
                .Select(surface => new PluginPanelCatalogEntry(candidate.Candidate,
                    new ContributionKey(candidate.Candidate.PluginId, surface.SurfaceId), surface.DisplayName,
                    surface.Icon, surface.Scope, surface.Navigation)
                { Tabless = surface.Tabless }))];

    public async Task<ImmutableArray<PluginPanelIconEntry>> GetIconsAsync(
        CancellationToken cancellationToken = default)
    {
        // Ensuring observation first means later changes to these icons reach subscribers.
        await observation.EnsureAsync().ConfigureAwait(false);
        var catalog = await GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        // Icons reads seenIcons and panels, so it runs under gate.
        lock (gate)
            return Icons(catalog);
    }

    /// <summary>
    /// Merges catalog icons with remembered ones and must be called under gate. TryAdd keeps the
    /// first catalog entry for a duplicate target. A remembered icon is added only when its surface
    /// resolves to this dock, can mount, and belongs to the generation recorded for it. The result
    /// is sorted ordinally by plugin id, then local id. For example, catalog b/x plus remembered
    /// a/y (still mountable, same generation) gives [a/y, b/x], and IsShown is true for a/y only if
    /// some panel targets it.
    /// </summary>
    private ImmutableArray<PluginPanelIconEntry> Icons(ImmutableArray<PluginPanelCatalogEntry> catalog)
    {
        Dictionary<ContributionKey, PluginPanelIconEntry> icons = [];
        foreach (var entry in catalog)
        {
            if (!entry.Tabless)
                icons.TryAdd(entry.Target, new(entry.Target, entry.DisplayName, entry.Icon, false));
        }
        foreach (var seen in seenIcons.Values)
        {
            if (icons.ContainsKey(seen.Target))
                continue;
            var surface = Resolve(seen.Target);
            if (surface is { CanMount: true } && surface.GenerationId == seen.GenerationId)
                icons.Add(seen.Target, new(seen.Target, seen.DisplayName, seen.Icon, false));
        }
        return [.. icons.Values
            .OrderBy(icon => icon.Target.PluginId, StringComparer.Ordinal)
            .ThenBy(icon => icon.Target.LocalId, StringComparer.Ordinal)
            .Select(icon => icon with
            {
                IsShown = panels.Values.Any(panel => panel.Request.Target == icon.Target)
            })];
    }

    /// <summary>
    /// Observation is ensured before subscribing, so the callback hears changes driven by
    /// publication and scope updates.
    /// </summary>
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        return await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires exactly one dock for each placement in PluginDockPlacement.All. For example,
    /// passing two left docks makes the count for the other placement zero and throws. The returned
    /// accessor routes the generation's open requests among these docks.
    /// </summary>
    internal static IRightPanels Bind(PluginGenerationLifetime generation,
        IReadOnlyCollection<PluginDockHost> docks)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(docks);
        if (!PluginDockPlacement.All.All(placement =>
            docks.Count(dock => dock.placement == placement) == 1))
            throw new ArgumentException(
                "Exactly one dock for each placement is required.", nameof(docks));

        return new Accessor([.. docks], generation);
    }

    /// <summary>
    /// Prefers the placement declared by the live published surface. If the plugin has no such
    /// surface yet, it falls back to the startup candidate's layout, and passes null to DockFor
    /// when neither has the surface.
    /// </summary>
    private async Task<string> DockForAsync(ContributionKey target, CancellationToken cancellationToken)
    {
        var snapshot = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (snapshot.Generations.TryGetValue(target.PluginId, out var generation)
            && generation.Surfaces.TryGetValue(target.LocalId, out var surface))
            return PluginDockPlacement.DockFor(surface.Declaration.Placement);
        // During startup this placement claim is still retained by the candidate.
        var reservation = snapshot.StartupLayout.Candidates
            .Where(candidate => candidate.Candidate.PluginId == target.PluginId)
            .SelectMany(candidate => candidate.Layout.Surfaces)
            .FirstOrDefault(layout => layout.SurfaceId == target.LocalId);
        return PluginDockPlacement.DockFor(reservation?.Placement);
    }

    /// <summary>
    /// Allows one renderer at a time. HandleChange runs after the lock is released so
    /// reconciliation sees the new renderer. Disposing the registration detaches the renderer only
    /// if it is still the one attached.
    /// </summary>
    internal IDisposable AttachRenderer(IPluginPanelRenderer renderer)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (this.renderer is not null)
                throw new InvalidOperationException("The dock already has a renderer.");
            this.renderer = renderer;
        }
        HandleChange();
        return new RendererRegistration(this, renderer);
    }

    /// <summary>
    /// Validates the target and scope ids and returns a copy whose Arguments is the result of
    /// Arguments.Clone() rather than the caller's instance; a null Arguments stays null.
    /// </summary>
    private static PanelInvocation Freeze(PanelInvocation request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Target);
        ArgumentNullException.ThrowIfNull(request.Scope);
        if (!PluginIdSyntax.IsValid(request.Target.PluginId))
            throw new ArgumentException("Invalid target plugin ID.", nameof(request));
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Target.LocalId);
        // Both supplied scope ids must be set; a default Guid in either is rejected.
        if (request.Scope.ProjectId == Guid.Empty || request.Scope.SessionId == Guid.Empty)
            throw new ArgumentException("Supplied scope IDs cannot be empty.", nameof(request));
        return request with { Arguments = request.Arguments?.Clone() };
    }

    private async Task<PanelOpenResult> OpenAsync(PluginGenerationLifetime caller,
        PanelInvocation request, CancellationToken token)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        // The operation ties the wait to the caller's lifetime as well as the token; the fence
        // check rejects fenced callers before any work.
        using var operation = new PluginOwnedOperation(caller, token);
        caller.ThrowIfFenced();
        request = Freeze(request);
        // The id is assigned up front, so a staged request can report the panel id it will use.
        var id = Guid.NewGuid();
        if (!caller.CanReceiveCallbacks)
        {
            // A callback-incapable caller cannot register provider callbacks or publish
            // startup availability. Stage its bounded intent until activation and publish
            // the normal opening state immediately.
            var intent = new StartupIntent(this, caller, id, request);
            // Disposed and fence state are checked again under gate, so no intent is added after
            // DisposeAsync has drained staged.
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                caller.ThrowIfFenced();
                staged.Add(intent);
            }
            // The intent is added before it subscribes to callback enablement, so a reconcile
            // triggered by that subscription can find it.
            await intent.SubscribeAsync().ConfigureAwait(false);
            return new(PanelOpenStatus.Staged, id);
        }

        // WaitAsync only ends the caller's wait on cancellation; the open itself keeps running to
        // completion.
        return await OpenAcceptedAsync(id, request).WaitAsync(operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// explicitInvocation is false for ShowAsync and ToggleAsync; an already-open panel then just
    /// gets activated instead of receiving the request.
    /// </summary>
    private async Task<PanelOpenResult> OpenAcceptedAsync(Guid id, PanelInvocation request,
        bool explicitInvocation = true)
    {
        // A panel mount or invocation occupies this turnstile for its complete owner
        // callback lifetime.
        await EnterTransitionAsync().ConfigureAwait(false);
        Panel? created = null;
        try
        {
            PublishedPluginSurface? target;
            string? scope;
            SurfaceScopeContext requestedScope;
            Panel? existing;
            // Target and scope are read under gate, the scope is resolved outside it, and both are
            // checked again under gate. If the declared scope changed in the meantime, the loop
            // resolves again with the new one.
            while (true)
            {
                lock (gate)
                {
                    if (disposed || renderer is null)
                        return Unavailable("The shell renderer is unavailable.");
                    target = Resolve(request.Target);
                    if (target?.CanMount != true)
                        return Unavailable("The target surface is not available for mounting.");
                    scope = target.Declaration.Scope;
                }

                try
                {
                    // Resolution errors of these three kinds become an Unavailable result instead
                    // of an exception.
                    requestedScope = await scopes.ResolveAsync(request.Target.PluginId,
                        "OpenAsync", scope, null, request.Scope).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is ArgumentException
                    or KeyNotFoundException or ObjectDisposedException)
                {
                    return Unavailable(exception.Message);
                }

                lock (gate)
                {
                    if (disposed || renderer is null)
                        return Unavailable("The shell renderer is unavailable.");
                    target = Resolve(request.Target);
                    if (target?.CanMount != true)
                        return Unavailable("The target surface is not available for mounting.");
                    if (target.Declaration.Scope != scope)
                        continue;
                    existing = panels.Values.FirstOrDefault(panel =>
                        panel.Request.Target == request.Target);
                    // A panel left from an older generation of the same target blocks the open
                    // until it closes, because only one panel per target is kept.
                    if (existing is not null && existing.Generation.GenerationId != target.GenerationId)
                    {
                        return Unavailable(
                            "The previous target generation is retiring; retry after its panel closes.",
                            existing.Id);
                    }
                    if (existing is null)
                    {
                        // The new panel stores the resolved scope. LastShellScope records the
                        // current selection, so only later selection changes count as observed in
                        // ResolveMountScopeAsync.
                        existing = new Panel(id, request with { Scope = requestedScope },
                            target.Generation, target.Declaration.DisplayName,
                            target.Declaration.Navigation)
                        { Tabless = target.Declaration.Tabless };
                        existing.LastShellScope = SelectedScope();
                        existing.Resource = new PanelResource(this, existing);
                        // The generation must accept the panel's resource before the panel is
                        // added. If it refuses, nothing was registered here and created stays
                        // null.
                        if (!existing.Generation.TryOwnResource(existing.Resource))
                            return Unavailable("The target is retiring.");
                        panels.Add(id, existing);
                        shownOrder.Add(id);
                        if (!existing.Tabless)
                            seenIcons[request.Target] = new(request.Target,
                                target.Declaration.DisplayName, target.Declaration.Icon, target.GenerationId);
                        created = existing;
                    }
                }
                break;
            }

            // Reusing a panel on an explicit request: a mounted panel gets the invocation
            // delivered, and an unmounted one has its request and failure state reset so
            // activation mounts it fresh.
            if (created is null && explicitInvocation)
            {
                var mounted = existing.Mount;
                if (mounted is not null)
                {
                    // Controller.CloseAsync checks this flag and does not make the plugin wait on
                    // a close that needs the transition this method still holds.
                    existing.Invoking = true;
                    try
                    {
                        var liveRequest = request with { Scope = requestedScope };
                        var delivered = await mounted.DeliverInvocationAsync(liveRequest,
                            existing.MountLifetime!.Token).ConfigureAwait(false);
                        if (!delivered)
                            return Unavailable("The target panel declined the invocation.", existing.Id);
                        // Publish the accepted invocation arguments, including an explicit clear.
                        existing.Request = existing.Request with
                        { Arguments = liveRequest.Arguments };
                    }
                    catch (Exception exception)
                    {
                        // A throwing delivery is logged against the generation and returned as
                        // Failed; the panel stays open.
                        existing.Generation.Record(Serilog.Events.LogEventLevel.Error,
                            "Surface", nameof(PluginDockHost), "Invocation", "Failed",
                            error: exception);
                        return new(PanelOpenStatus.Failed, existing.Id,
                            $"The target panel's invocation failed {ExceptionLogText.Cause(exception)}");
                    }
                    finally
                    {
                        existing.Invoking = false;
                    }
                }
                else
                {
                    existing.Request = request with { Scope = requestedScope };
                    existing.UnavailableReason = null;
                    existing.Failure = null;
                    // Resetting the observation flag and the recorded selection makes the next
                    // activation use the new request's scope until the selection changes again.
                    existing.FollowSelectionObserved = false;
                    existing.LastShellScope = SelectedScope();
                }
            }

            // Activation runs inside the same transition, so no other open or close can run
            // between creating the panel and mounting it.
            return await ActivateUnderTransitionAsync(existing).ConfigureAwait(false);
        }
        catch
        {
            // A newly created panel that did not become active is removed. One that became active
            // stays so its unavailable or failed state remains visible.
            if (created is not null && active != created)
            {
                ForgetPanel(created);
                Publish();
            }
            throw;
        }
        finally
        {
            // The transition is released before releasing the resource, because the resource's
            // disposal runs CloseOwnedAsync, which enters the transition itself.
            ExitTransition();
            bool abandoned;
            lock (gate)
                abandoned = created is not null && !panels.ContainsKey(created.Id);
            // A panel that was created but is no longer in panels still has its resource owned by
            // the generation, so it is released here.
            if (abandoned)
                await created!.Generation.ReleaseOwnedResourceAsync(created.Resource)
                    .ConfigureAwait(false);
        }
    }

    public async Task<PanelOpenResult> ActivateAsync(Guid id,
        CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        await EnterTransitionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Panel? panel;
            lock (gate)
                panels.TryGetValue(id, out panel);
            if (panel is null)
                return Unavailable("The panel is no longer open.");
            return await ActivateUnderTransitionAsync(panel).ConfigureAwait(false);
        }
        finally
        {
            ExitTransition();
        }
    }

    /// <summary>
    /// Callers must hold the transition. With select false, the method publishes without changing
    /// the active panel or the selection count.
    /// </summary>
    private async Task<PanelOpenResult> ActivateUnderTransitionAsync(Panel panel, bool select = true)
    {
        lock (gate)
        {
            if (disposed || renderer is null)
                return Unavailable("The shell renderer is unavailable.");
        }
        if (panel.Invalidated)
            return Unavailable("The panel's owner or renderer has been removed.");
        var surface = Resolve(panel.Request.Target);
        // The surface must still belong to the panel's generation and be mountable; a replacement
        // generation never mounts into an older panel.
        if (surface?.GenerationId != panel.Generation.GenerationId || !surface.CanMount)
            return Unavailable("The target generation is unavailable.");
        // A failed panel is not remounted here; RetryAsync clears Failure first.
        if (panel.Failure is not null)
        {
            if (select)
                Select(panel);
            else
                Publish();
            return Unavailable(panel.UnavailableReason ?? "The plugin panel failed.", panel.Id);
        }

        // A command without explicit scope resolves the current Open/Session selection
        // on every activation. Unchanged scope reopens the existing session panel.
        SurfaceScopeContext requested;
        try
        {
            requested = await ResolveMountScopeAsync(panel, surface, "Mount").ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is ArgumentException
            or KeyNotFoundException or ObjectDisposedException)
        {
            panel.UnavailableReason = exception.Message;
            if (select)
                Select(panel);
            else
                Publish();
            return Unavailable(exception.Message, panel.Id);
        }
        // A panel mounted for a different scope is unmounted so it can be mounted again below. For
        // example, a follow-selection panel mounted for session A, after the selection moves to B,
        // is torn down and remounted for B.
        if (panel.Mount is not null && panel.Request.Scope != requested)
        {
            await UnmountUnderTransitionAsync(panel).ConfigureAwait(false);
        }
        panel.Request = panel.Request with { Scope = requested };
        // Still mounted at this point means the scope did not change, so activation only clears
        // errors and selects.
        if (panel.Mount is not null)
        {
            panel.UnavailableReason = null;
            panel.Failure = null;
            if (select)
                Select(panel);
            else
                Publish();
            return new(PanelOpenStatus.Opened, panel.Id);
        }

        // Handler and context are acquired without blocking and released when this method returns;
        // null means the generation is retiring.
        using var handler = surface.Acquire(false);
        using var context = surface.AcquireContext(false);
        if (handler is null || context is null)
            return Unavailable("The target generation is retiring.", panel.Id);
        IPluginPanelRenderer? captured;
        lock (gate)
            captured = renderer;
        if (captured is null)
            return Unavailable("The shell renderer is unavailable.", panel.Id);
        // The mount lifetime is linked to the generation lifetime, so it ends when the generation
        // ends, on unmount, or when the mount fails.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(panel.Generation.Lifetime);
        panel.MountLifetime = linked;
        // Selecting before mounting publishes the panel in its opening state while the renderer
        // works.
        if (select)
            Select(panel);
        else
            Publish();
        // Lets Controller.CloseAsync avoid waiting on the transition while the mount is in
        // progress.
        panel.Mounting = true;
        try
        {
            panel.Mount = await captured.MountAsync(new PluginPanelMountRequest(panel.Id, panel.Generation,
                handler.Handler, context.Handler,
                new SurfaceContext(panel.Id, panel.Request.Scope, null, panel.Request.Arguments,
                    linked.Token),
                new Controller(this, panel, linked.Token), surface.Declaration.Id))
                .ConfigureAwait(false);
            // A renderer returning null is recorded as a Failure naming the plugin, version,
            // source and generation, which RetryAsync later checks.
            if (panel.Mount is null)
            {
                panel.UnavailableReason = "The panel failed to mount.";
                panel.Failure = new(new(panel.Generation.PluginId,
                    panel.Generation.Version, panel.Generation.SourceLocation),
                    panel.Generation.GenerationId);
            }
            else
            {
                panel.UnavailableReason = null;
                panel.Failure = null;
            }
            Publish();
            return panel.Mount is null
                ? Unavailable(panel.UnavailableReason, panel.Id)
                : new(PanelOpenStatus.Opened, panel.Id);
        }
        finally
        {
            panel.Mounting = false;
            // Whenever no mount resulted, whether through null or an exception, the linked
            // lifetime is cancelled, disposed and cleared, and the state is published again.
            if (panel.Mount is null)
            {
                await linked.CancelAsync().ConfigureAwait(false);
                linked.Dispose();
                panel.MountLifetime = null;
                Publish();
            }
        }
    }

    /// <summary>
    /// Decides which scope to mount with. If the shell selection differs from the one the panel
    /// last recorded, for example recorded (P1, S1) and now (P1, S2), the panel marks the change as
    /// observed. A FollowSelectedContext panel then mounts with (P1, S2); any other panel keeps its
    /// stored scope. The flag stays set until OpenAcceptedAsync resets it.
    /// </summary>
    private Task<SurfaceScopeContext> ResolveMountScopeAsync(
        Panel panel, PublishedPluginSurface surface, string operation)
    {
        var selected = SelectedScope();
        if (panel.LastShellScope != selected)
        {
            panel.FollowSelectionObserved = true;
            panel.LastShellScope = selected;
        }
        // Only an activation that observes a new selection updates the weak binding.
        var scopeContext = panel.Navigation == PluginPanelNavigation.FollowSelectedContext
            && panel.FollowSelectionObserved
            ? selected
            : panel.Request.Scope;
        return scopes.ResolveAsync(panel.Request.Target.PluginId,
            operation, surface.Declaration.Scope, null, scopeContext);
    }

    private SurfaceScopeContext SelectedScope()
    {
        var navigation = sessions.Navigation;
        return new(navigation.SelectedProjectId, navigation.SelectedSessionId);
    }

    /// <summary>
    /// Tabless panels never become active and do not change the selection count, but a publish
    /// still happens.
    /// </summary>
    private void Select(Panel panel)
    {
        lock (gate)
        {
            if (!panel.Tabless)
            {
                active = panel;
                selections++;
                recentOrder.Remove(panel.Id);
                recentOrder.Add(panel.Id);
            }
        }
        Publish();
    }

    /// <summary>
    /// The mount lifetime is cancelled before the mount is disposed, so plugin code watching the
    /// token stops first; then the mount and lifetime are cleared.
    /// </summary>
    private async Task UnmountUnderTransitionAsync(Panel panel)
    {
        var lifetime = panel.MountLifetime;
        if (lifetime is not null)
            await lifetime.CancelAsync().ConfigureAwait(false);
        var mount = panel.Mount;
        if (mount is not null)
            await mount.DisposeAsync().ConfigureAwait(false);
        panel.Mount = null;
        panel.MountLifetime?.Dispose();
        panel.MountLifetime = null;
        Publish();
    }

    /// <summary>
    /// Unknown ids are ignored. The panel is not removed directly: its resource is owned by the
    /// generation, and that resource's disposal runs CloseOwnedAsync.
    /// </summary>
    public async Task CloseAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        Panel? panel;
        lock (gate)
            panels.TryGetValue(id, out panel);
        if (panel is not null)
            await panel.Generation.ReleaseOwnedResourceAsync(panel.Resource)
                .AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An open panel is activated; otherwise a panel is opened for the current selection with no
    /// arguments and no invocation delivery.
    /// </summary>
    public async Task<PanelOpenResult> ShowAsync(ContributionKey target,
        CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(target);
        Panel? open;
        lock (gate)
            open = panels.Values.FirstOrDefault(panel => panel.Request.Target == target);
        if (open is not null)
            return await ActivateAsync(open.Id, cancellationToken).ConfigureAwait(false);
        return await OpenAcceptedAsync(Guid.NewGuid(), Freeze(
            new(target, SelectedScope())), false).WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    public async Task HideAsync(ContributionKey target, CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        ArgumentNullException.ThrowIfNull(target);
        Panel? open;
        lock (gate)
            open = panels.Values.FirstOrDefault(shown => shown.Request.Target == target);
        if (open is not null)
            await CloseAsync(open.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A retry needs a recorded failure, the same generation still mountable, and the earlier mount
    /// already gone; it then clears the failure and mounts again.
    /// </summary>
    public async Task<PanelOpenResult> RetryAsync(Guid id,
        CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        await EnterTransitionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Panel? panel;
            lock (gate)
                panels.TryGetValue(id, out panel);
            var failure = panel?.Failure;
            if (failure is null)
                return Unavailable("The panel has no failed mount to retry.", id);
            var surface = Resolve(panel!.Request.Target);
            if (surface?.GenerationId != failure.GenerationId || !surface.CanMount)
                return Unavailable("The failed plugin generation is no longer available.", id);
            if (panel.Mount is not null)
                return Unavailable("The failed panel has not finished cleanup.", id);
            panel.Failure = null;
            panel.UnavailableReason = null;
            return await ActivateUnderTransitionAsync(panel).ConfigureAwait(false);
        }
        finally
        {
            ExitTransition();
        }
    }

    /// <summary>
    /// A late report is ignored when the panel is gone, belongs to another generation, or was
    /// invalidated. The failure is recorded before unmounting, so the published state shows it even
    /// if cleanup throws; such cleanup errors are logged, not rethrown.
    /// </summary>
    public async Task ReportComponentFailureAsync(Guid id, Guid generationId)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        await EnterTransitionAsync().ConfigureAwait(false);
        try
        {
            Panel? panel;
            lock (gate)
                panels.TryGetValue(id, out panel);
            if (panel is null || panel.Generation.GenerationId != generationId
                || panel.Invalidated)
                return; // The generation closed or was invalidated before this report.
            panel.UnavailableReason = "The plugin panel failed.";
            panel.Failure = new(new(panel.Generation.PluginId,
                panel.Generation.Version, panel.Generation.SourceLocation),
                generationId);
            try
            {
                await UnmountUnderTransitionAsync(panel).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                panel.Generation.Record(Serilog.Events.LogEventLevel.Error, "Surface",
                    nameof(PluginDockHost), "FailureCleanup", "Failed", error: exception);
            }
            Publish();
        }
        finally
        {
            ExitTransition();
        }
    }

    /// <summary>
    /// Runs when the panel's resource is released. The reference check makes a resource whose panel
    /// is no longer registered do nothing; otherwise the panel is unmounted, forgotten and
    /// published.
    /// </summary>
    private async Task CloseOwnedAsync(Panel panel)
    {
        await EnterTransitionAsync().ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                if (!panels.TryGetValue(panel.Id, out var current) || !ReferenceEquals(current, panel))
                    return;
            }
            await UnmountUnderTransitionAsync(panel).ConfigureAwait(false);
            ForgetPanel(panel);
            Publish();
        }
        finally
        {
            ExitTransition();
        }
    }

    /// <summary>
    /// Closing an open target also returns Opened, with a null id. Opening uses the current
    /// selection without delivering an invocation.
    /// </summary>
    public async Task<PanelOpenResult> ToggleAsync(ContributionKey target,
        CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        await iconToggles.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Panel? open;
            lock (gate)
                open = panels.Values.FirstOrDefault(panel => panel.Request.Target == target);
            if (open is not null)
            {
                await CloseAsync(open.Id, cancellationToken).ConfigureAwait(false);
                return new(PanelOpenStatus.Opened, null);
            }
            var scope = SelectedScope();
            return await OpenAcceptedAsync(Guid.NewGuid(), Freeze(new(target, scope)), false)
                .WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            iconToggles.Release();
        }
    }

    public async Task<PanelOpenResult> InvokeIconAsync(Guid id,
        CancellationToken cancellationToken = default)
    {
        await observation.EnsureAsync().ConfigureAwait(false);
        var opened = await ActivateAsync(id, cancellationToken).ConfigureAwait(false);
        IPluginPanelMount? mount;
        // The icon call is forwarded only when this panel became active and is mounted; tabless
        // panels never become active, so they never receive it.
        lock (gate)
            mount = active?.Id == id ? active.Mount : null;
        if (opened.Status == PanelOpenStatus.Opened && mount is not null)
            await mount.InvokeIconAsync(cancellationToken).ConfigureAwait(false);
        return opened;
    }

    /// <summary>
    /// Uses the local published copy and returns null when the plugin or surface is missing, or
    /// when its placement maps to another dock.
    /// </summary>
    private PublishedPluginSurface? Resolve(ContributionKey key)
    {
        if (!Published.Generations.TryGetValue(key.PluginId, out var generation)
            || !generation.Surfaces.TryGetValue(key.LocalId, out var surface)
            || PluginDockPlacement.DockFor(surface.Declaration.Placement) != placement)
            return null;
        return surface;
    }

    /// <summary>
    /// When the active panel is removed, the most recently selected remaining panel becomes active.
    /// For example, recentOrder [a, b, c] with c active and closed makes b active; an empty list
    /// leaves none.
    /// </summary>
    private void ForgetPanel(Panel panel)
    {
        lock (gate)
        {
            panels.Remove(panel.Id);
            shownOrder.Remove(panel.Id);
            recentOrder.Remove(panel.Id);
            if (ReferenceEquals(active, panel))
                active = recentOrder.Count == 0 ? null : panels[recentOrder[^1]];
        }
    }

    /// <summary>
    /// Rebuilds the snapshot list in creation order, marking the active panel by reference, then
    /// asks Notify to signal.
    /// </summary>
    private void Publish()
    {
        lock (gate)
        {
            current = [.. shownOrder.Select(id => panels[id])
                .Select(panel => new PluginPanelSnapshot(panel.Id, panel.Request.Target, panel.Request.Scope,
                    panel.Title, ReferenceEquals(panel, active), panel.UnavailableReason, panel.Failure)
                { Tabless = panel.Tabless })];
        }
        Notify();
    }

    private async Task EnterTransitionAsync(CancellationToken cancellationToken = default)
    {
        // Never enter before ownership of the transition baton is acquired.
        await transitions.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (gate)
            transitioning = true;
    }

    /// <summary>
    /// The flag is cleared before the slot is released, so Notify can send once for all changes
    /// that were held back during the transition.
    /// </summary>
    private void ExitTransition()
    {
        lock (gate)
            transitioning = false;
        transitions.Release();
        Notify();
    }

    /// <summary>
    /// The comparison state is built under gate from the panels, selection count, catalog and
    /// icons. The signal is sent outside the lock, and only when the new state is unequal to the
    /// last one sent.
    /// </summary>
    private void Notify()
    {
        lock (gate)
        {
            if (transitioning)
                return;
            var catalog = Catalog(published);
            var observed = new DockShown(new(current), selections, new(catalog), new(Icons(catalog)));
            if (observed == sent)
                return;
            sent = observed;
        }
        changes.Send();
    }

    /// <summary>
    /// Only a higher revision replaces the local copy, so a snapshot arriving out of order never
    /// rolls it back; reconciliation runs either way.
    /// </summary>
    private async ValueTask OnChangedAsync(CancellationToken cancellationToken)
    {
        var snapshot = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            if (snapshot.Revision > published.Revision)
                published = snapshot;
        }
        await ReconcileAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Runs when a staged caller's generation starts accepting callbacks, so its intent can be
    /// reconciled.
    /// </summary>
    private async ValueTask OnCallbacksEnabledAsync(CancellationToken cancellationToken)
    {
        await ReconcileAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reconciliation is started without awaiting it, so renderer attach and detach return right
    /// away.
    /// </summary>
    private void HandleChange() => _ = ReconcileAsync();

    /// <summary>
    /// The disposed flag is set first so concurrent opens report Unavailable; a second call returns
    /// at once. Staged intents and the observation are disposed before entering the transition,
    /// then every panel is unmounted and all state, including the renderer, is cleared.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        StartupIntent[] pending;
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            pending = [.. staged];
            staged.Clear();
        }
        foreach (var intent in pending)
            await intent.DisposeAsync().ConfigureAwait(false);
        await observation.DisposeAsync().ConfigureAwait(false);
        await EnterTransitionAsync().ConfigureAwait(false);
        try
        {
            foreach (var panel in panels.Values.ToArray())
                await UnmountUnderTransitionAsync(panel).ConfigureAwait(false);
            lock (gate)
            {
                panels.Clear();
                shownOrder.Clear();
                recentOrder.Clear();
                active = null;
                renderer = null;
            }
            Publish();
        }
        finally
        {
            ExitTransition();
        }
    }

    private static PanelOpenResult Unavailable(string reason, Guid? id = null) =>
        new(PanelOpenStatus.Unavailable, id, reason);

    private bool IsActivatable(StartupIntent intent) =>
        intent.Generation.CanReceiveCallbacks
        && Published.Generations.TryGetValue(intent.Generation.PluginId, out var candidate)
        && candidate.GenerationId == intent.Generation.GenerationId;

    /// <summary>
    /// Asks the first dock to work out the target's placement, then forwards the open, with the
    /// bound generation as caller, to the dock that has that placement.
    /// </summary>
    private sealed class Accessor(ImmutableArray<PluginDockHost> docks,
        PluginGenerationLifetime generation) : IRightPanels
    {
        public async Task<PanelOpenResult> OpenAsync(PanelInvocation request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Target);
            var placement = await docks[0].DockForAsync(request.Target, cancellationToken)
                .ConfigureAwait(false);
            return await docks.First(candidate => candidate.placement == placement)
                .OpenAsync(generation, request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Mutable state of one open panel. UnavailableReason and Failure describe why it is not
    /// showing content; Mounting and Invoking mark async owner calls that Controller must not wait
    /// on.
    /// </summary>
    private sealed class Panel(Guid id, PanelInvocation request, PluginGenerationLifetime generation,
        string title, PluginPanelNavigation navigation)
    {
        // Protected by the shell's single transition turnstile.
        internal Guid Id { get; } = id;
        internal PanelInvocation Request { get; set; } = request;
        internal PluginPanelNavigation Navigation { get; } = navigation;
        internal bool Tabless { get; init; }
        internal PluginGenerationLifetime Generation { get; } = generation;
        internal string Title { get; set; } = title;
        internal CancellationTokenSource? MountLifetime { get; set; }
        internal IPluginPanelMount? Mount { get; set; }
        internal string? UnavailableReason { get; set; }
        internal PluginPanelFailure? Failure { get; set; }
        internal SurfaceScopeContext LastShellScope { get; set; } = new(null, null);
        internal bool FollowSelectionObserved { get; set; }
        internal IAsyncDisposable? Resource { get; set; }
        internal bool Mounting { get; set; }
        internal bool Invoking { get; set; }
        internal bool Invalidated { get; set; }
        internal bool RemountOnRenderer { get; set; }
    }

    /// <summary>
    /// Icon data remembered per target, together with the generation it came from.
    /// </summary>
    private sealed record SeenIcon(ContributionKey Target, string DisplayName, string Icon, Guid GenerationId);
    /// <summary>
    /// Everything subscribers observe; Notify sends only when a newly built value differs from the
    /// last one sent.
    /// </summary>
    private sealed record DockShown(ShownList<PluginPanelSnapshot> Panels, long Selections,
        ShownList<PluginPanelCatalogEntry> Catalog, ShownList<PluginPanelIconEntry> Icons);

    /// <summary>
    /// Handed to the mounted plugin. Every call is rejected once the mount lifetime is cancelled,
    /// so a controller from an earlier mount cannot affect a remount.
    /// </summary>
    private sealed class Controller(PluginDockHost host, Panel panel,
        CancellationToken mountLifetime) : IRightPanelController
    {
        public Task SetTitleAsync(string title, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            mountLifetime.ThrowIfCancellationRequested();
            panel.Generation.ThrowIfFenced();
            ArgumentException.ThrowIfNullOrWhiteSpace(title);
            lock (host.gate)
            {
                // A title change for a panel that has already been forgotten throws instead of
                // changing hidden state.
                if (!host.panels.ContainsKey(panel.Id))
                    throw new InvalidOperationException("The panel is closed.");
                panel.Title = title;
            }
            host.Publish();
            return Task.CompletedTask;
        }

        public Task CloseAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            mountLifetime.ThrowIfCancellationRequested();
            // Close requests arriving during mount or invocation complete in the background.
            if (!panel.Mounting && !panel.Invoking)
                return host.CloseAsync(panel.Id, cancellationToken);
            _ = CloseInBackgroundAsync();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nobody awaits this close, so its failure is logged against the panel's generation
        /// instead of being lost.
        /// </summary>
        private async Task CloseInBackgroundAsync()
        {
            try
            {
                await host.CloseAsync(panel.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                panel.Generation.Record(Serilog.Events.LogEventLevel.Error, "Surface",
                    nameof(PluginDockHost), "Close", "Failed", error: exception);
            }
        }
    }

    /// <summary>
    /// Registered with the generation as the panel's owned resource; its disposal is the single
    /// path that unmounts and forgets the panel.
    /// </summary>
    private sealed class PanelResource(PluginDockHost host, Panel panel) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => new(host.CloseOwnedAsync(panel));
    }

    private sealed class StartupIntent(PluginDockHost host, PluginGenerationLifetime generation,
        Guid id, PanelInvocation request) : IAsyncDisposable
    {
        internal PluginGenerationLifetime Generation { get; } = generation;
        internal Guid Id { get; } = id;
        internal PanelInvocation Request { get; } = request;
        private IAsyncDisposable? subscription;
        /// <summary>
        /// Volatile.Write publishes the registration to a concurrent DisposeAsync. If the
        /// generation will not own the intent, the intent disposes itself and the error is
        /// rethrown.
        /// </summary>
        internal async Task SubscribeAsync()
        {
            var registration = await Generation.SubscribeCallbacksEnabledAsync(host.OnCallbacksEnabledAsync)
                .ConfigureAwait(false);
            Volatile.Write(ref subscription, registration);
            try
            {
                Generation.OwnSubscription(this);
            }
            catch
            {
                await DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Removes the intent from staged. Interlocked.Exchange ensures the subscription is
        /// disposed at most once, even under concurrent or repeated disposal.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            lock (host.gate)
                host.staged.Remove(this);
            var captured = Interlocked.Exchange(ref subscription, null);
            if (captured is not null)
                await captured.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Detaches only the renderer it registered, so an old registration cannot remove a newer
    /// renderer; after detaching, reconciliation starts.
    /// </summary>
    private sealed class RendererRegistration(PluginDockHost host,
        IPluginPanelRenderer renderer) : IDisposable
    {
        public void Dispose()
        {
            lock (host.gate)
            {
                if (!ReferenceEquals(host.renderer, renderer))
                    return;
                host.renderer = null;
            }
            host.HandleChange();
        }
    }
}
