/*
 * Shows one dock's plugin panels and also serves as the renderer the dock host mounts panel
 * surfaces into. ReadAsync turns the host's panel snapshot and, optionally, its catalog into a
 * Shown state of panels and tabs. Draw turns that state into tab-strip items, pinned bars for
 * tabless panels and the visible body. MountAsync builds a Presentation on the UI thread and waits
 * for its SurfaceHost to mount. It then returns a Mount handle that forwards invocations and icon
 * clicks to the surface and removes the presentation when disposed. The presentations and
 * unavailable dictionaries, the retry error and the focus-hold counter are shared between these
 * paths, and the code changes them on the UI thread through Dispatcher calls.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog.Events;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

internal sealed class DockPanelsView
    : Watching<DockPanelsView.Shown>, IPluginPanelRenderer
{
    /// <summary>
    /// LocalDraws and Selections hold the counters as they stood when ReadAsync began, next to the
    /// panels and tabs read after them.
    /// </summary>
    internal sealed record Shown(
        ShownList<PluginPanelSnapshot> Panels,
        ShownList<Tab> Tabs,
        long LocalDraws,
        long Selections);
    /// <summary>
    /// Panel is null for a catalog entry that has not been opened yet, so SelectAsync calls
    /// ShowAsync on its target instead of ActivateAsync.
    /// </summary>
    internal sealed record Tab(
        ContributionKey Target,
        string Title,
        PluginPanelSnapshot? Panel);

    /// <summary>
    /// Key of the leading tab supplied through LeadingTitle; TabClicked sends it to LeadingSelected
    /// instead of the host.
    /// </summary>
    private static readonly ContributionKey LeadingKey = new(string.Empty, "leading");
    private readonly ShellContext shell;
    private readonly PluginDockHost host;
    private readonly string targetName;
    private readonly string label;
    private readonly bool catalogTabs;
    private readonly bool showTabs;
    /// <summary>
    /// Mounted presentations keyed by mount request id; Draw looks them up by the snapshot's panel
    /// Id.
    /// </summary>
    private readonly Dictionary<Guid, Presentation> presentations = [];
    /// <summary>
    /// Cached cards for unavailable panels, built by UnavailableOf and dropped in Draw once the
    /// snapshot no longer reports the panel as unavailable.
    /// </summary>
    private readonly Dictionary<Guid, UnavailableCard> unavailable = [];
    private readonly PanelTabs<ContributionKey> tabStrip;
    private readonly Panel bodies;
    private readonly StackPanel pinned;
    private readonly DockPanel frame;
    /// <summary>
    /// Renderer registration from AttachRenderer; detaching disposes it and clears it, so
    /// InitializeAsync can register again.
    /// </summary>
    private IDisposable? registration;
    /// <summary>
    /// Empty starting state, so HasContent and Draw work before the first read completes.
    /// </summary>
    private Shown state = new(new([]), new([]), 0, 0);
    /// <summary>
    /// Error of the last failed retry. It is shown only on the card whose panel id matches and is
    /// cleared when the next retry starts.
    /// </summary>
    private (Guid Id, string Message)? actionError;
    /// <summary>
    /// Last value passed to MountedChanged, so the callback fires only when the mounted flag flips.
    /// </summary>
    private bool mounted;
    /// <summary>
    /// Last host.Selections value Draw has seen; a different value means the host selected a panel
    /// since then.
    /// </summary>
    private long selections;
    private long localDraws;
    /// <summary>
    /// Focus hold taken by HoldFocus; focusHolds counts calls so that only the newest posted
    /// release disposes it.
    /// </summary>
    private IDisposable? focusHold;
    private long focusHolds;

    /// <summary>
    /// A dock's panels: the tab strip (when <paramref name="showTabs"/>), the pinned bars of tabless
    /// panels, then the active panel's body.
    /// </summary>
    /// <param name="dockClass">The style class of the dock's frame, such as <c>left-panel</c>.</param>
    /// <param name="targetName">The composition target name each panel body carries.</param>
    /// <param name="label">The dock's accessible name.</param>
    /// <param name="tabsLabel">The tab strip's accessible name.</param>
    /// <param name="catalogTabs">Whether catalog entries show as tabs before their panels open.</param>
    internal DockPanelsView(
        ShellContext shell,
        PluginDockHost host,
        string dockClass,
        string targetName,
        string label,
        string tabsLabel,
        bool catalogTabs,
        bool showTabs,
        PanelTabsOverflow overflow)
    {
        this.shell = shell;
        this.host = host;
        this.targetName = targetName;
        this.label = label;
        this.catalogTabs = catalogTabs;
        this.showTabs = showTabs;
        tabStrip = new PanelTabs<ContributionKey>(tabsLabel, TabClicked, overflow);
        pinned = new StackPanel();
        bodies = new Grid();
        frame = new DockPanel { LastChildFill = true };
        // With LastChildFill, the tab strip and the pinned bars stack at the top in the order they
        // are added and bodies fills the rest, so the Add order below sets the layout.
        DockPanel.SetDock(tabStrip, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(pinned, Avalonia.Controls.Dock.Top);
        frame.Children.Add(tabStrip);
        frame.Children.Add(pinned);
        frame.Children.Add(bodies);
        frame.Classes.Add(dockClass);
        Avalonia.Automation.AutomationProperties.SetName(this, this.label);
        Content = frame;
    }

    /// <summary>
    /// The host's change subscription is given to the base class as this view's only source of
    /// changes.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(host.SubscribeChangesAsync),
    ];

    internal string? LeadingTitle { get; init; }
    internal Action? LeadingSelected { get; init; }
    internal Control? LeadingBody { get; init; }
    /// <summary>
    /// The leading tab and body stay hidden unless the owner replaces these defaults.
    /// </summary>
    internal Func<bool> LeadingShown { get; init; } = () => false;
    internal Func<bool> LeadingActive { get; init; } = () => false;
    internal Action? PanelSelected { get; init; }
    internal bool PanelLook { get; init; }
    internal Action<bool>? MountedChanged { get; init; }

    /// <summary>
    /// A dock with only tabless panels still counts as having content because their pinned bars
    /// show.
    /// </summary>
    internal bool HasContent =>
        state.Tabs.Count > 0 ||
        LeadingShown() ||
        state.Panels.Any(panel => panel.Tabless);

    /// <summary>
    /// Redraws from the current state without reading the host again, for changes to the leading
    /// tab's callbacks.
    /// </summary>
    internal void RenderLeading() =>
        Draw();

    protected override async Task<Shown> ReadAsync(
        CancellationToken cancellationToken)
    {
        // Both counters are captured before the awaits, so they describe the moment the read
        // began.
        var draws = localDraws;
        var selections = host.Selections;
        var snapshot = await host.GetSnapshotAsync(cancellationToken);
        var panels = new ShownList<PluginPanelSnapshot>(snapshot);
        var tabs = await ReadTabsAsync(snapshot, cancellationToken);
        return new Shown(panels, tabs, draws, selections);
    }

    /// <summary>
    /// Catalog entries come first in catalog order, then open panels that have no tab yet;
    /// duplicate targets and tabless entries are skipped. Example: catalog [A, B] and open panels
    /// [C, A] give tabs A (with the snapshot's title), B (display name, no panel) and C.
    /// </summary>
    private async Task<ShownList<Tab>> ReadTabsAsync(
        IReadOnlyList<PluginPanelSnapshot> panels,
        CancellationToken cancellationToken = default)
    {
        var next = new List<Tab>();
        if (catalogTabs)
        {
            var catalog = await host.GetCatalogAsync(cancellationToken);
            foreach (var entry in catalog)
            {
                if (entry.Tabless ||
                    next.Any(existing => existing.Target == entry.Target))
                {
                    continue;
                }

                var snapshot = panels
                    .FirstOrDefault(panel => panel.Target == entry.Target);
                next.Add(new Tab(
                    entry.Target,
                    snapshot?.Title ?? entry.DisplayName,
                    snapshot));
            }
        }

        foreach (var panel in panels)
        {
            if (panel.Tabless)
            {
                continue;
            }

            if (next.Any(existing => existing.Target == panel.Target))
            {
                continue;
            }

            next.Add(new Tab(panel.Target, panel.Title, panel));
        }

        return new ShownList<Tab>(next);
    }

    /// <summary>
    /// The new state is kept in the field because Draw, TabClicked and HasContent all read it.
    /// </summary>
    protected override void Render(Shown previous, Shown current)
    {
        state = current;
        Draw();
    }

    private void Draw()
    {
        var reveal = false;
        // A selection made through the host reveals the checked tab, holds focus and notifies
        // PanelSelected once per change.
        if (host.Selections != selections)
        {
            selections = host.Selections;
            reveal = true;
            HoldFocus();
            PanelSelected?.Invoke();
        }

        IsVisible = HasContent;
        var leadingActive = LeadingActive();
        var tabItems = new List<PanelTab<ContributionKey>>();
        if (LeadingTitle is { } title && LeadingShown())
        {
            tabItems.Add(new PanelTab<ContributionKey>(
                LeadingKey, title, leadingActive));
        }

        tabItems.AddRange(state.Tabs.Select(tab => new PanelTab<ContributionKey>(
            tab.Target,
            tab.Title,
            (tab.Panel is { IsActive: true } && !leadingActive))));
        tabStrip.Show(tabItems);
        if (reveal)
        {
            tabStrip.BringCheckedIntoView();
        }

        // When showTabs is false, the items are still built and passed to the strip but the strip
        // stays hidden.
        tabStrip.IsVisible = showTabs && tabItems.Count > 0;
        var showing = new List<Control>();
        var pinnedBars = new List<Control>();
        // The leading body always stays among the children and is toggled only through IsVisible.
        if (LeadingBody is { } leading)
        {
            leading.IsVisible = leadingActive && LeadingShown();
            showing.Add(leading);
        }

        // ToArray copies the keys first, because removing entries while enumerating Keys would
        // throw.
        foreach (var id in unavailable.Keys
                     .Where(id => !state.Panels.Any(panel =>
                         panel.Id == id &&
                         panel.UnavailableReason is not null))
                     .ToArray())
        {
            unavailable.Remove(id);
        }

        foreach (var panel in state.Panels)
        {
            if (panel.Tabless)
            {
                // A tabless panel with a presentation shows as a pinned bar; without one it shows
                // only its unavailable card, and otherwise nothing.
                if (presentations.TryGetValue(panel.Id, out var bar))
                {
                    bar.Body.IsVisible = true;
                    pinnedBars.Add(bar.Body);
                }
                else if (panel.UnavailableReason is not null)
                {
                    pinnedBars.Add(UnavailableOf(panel).Card);
                }

                continue;
            }

            if (presentations.TryGetValue(panel.Id, out var shown))
            {
                var active = panel.IsActive && !leadingActive;
                // A body whose SurfaceHost is still mounting stays visible even when inactive; the
                // class marks bodies shown only for that reason.
                var mounting =
                    shown.Host is { Mounted: { IsCompleted: false } };
                shown.Body.IsVisible = active || mounting;
                shown.Body.Classes.Set(
                    "plugin-panel-mounting", mounting && !active);
                showing.Add(shown.Body);
                continue;
            }

            // Inactive unavailable panels still get their card built and cached, but it joins the
            // bodies only when the panel is active.
            if (panel.UnavailableReason is not null)
            {
                var card = UnavailableOf(panel);
                if (panel.IsActive && !leadingActive)
                {
                    showing.Add(card.Card);
                }
            }
        }

        // Reconciles each container's children with the lists built above, bodies first and then
        // the pinned bars.
        KeyedChildren.Apply(bodies.Children, showing);
        KeyedChildren.Apply(pinned.Children, pinnedBars);
    }

    private void TabClicked(ContributionKey target)
    {
        if (target == LeadingKey)
        {
            LeadingSelected?.Invoke();
            return;
        }

        var tab = state.Tabs.FirstOrDefault(item => item.Target == target);
        if (tab is not null)
        {
            // Selection runs without being awaited; the host's later change notification brings
            // the new active state back through ReadAsync.
            SelectAsync(tab);
        }
    }

    /// <summary>
    /// Returns the cached card for a panel, creating it once with style classes chosen by
    /// PanelLook. The cause control is rebuilt only when the failure or the reason differs from the
    /// last snapshot drawn, while the alert text is refreshed on every call.
    /// </summary>
    private UnavailableCard UnavailableOf(PluginPanelSnapshot panel)
    {
        if (!unavailable.TryGetValue(panel.Id, out var card))
        {
            card = new UnavailableCard();
            card.Card.Classes.Add("plugin-panel-unavailable");
            if (PanelLook)
            {
                card.Alert.Classes.Add("panel-status");
                card.Alert.Classes.Add("error");
            }
            else
            {
                card.Alert.Classes.Add("alert");
            }

            unavailable.Add(panel.Id, card);
        }

        var unavailableChanged =
            card.Panel is null ||
            card.Panel.Failure != panel.Failure ||
            card.Panel.UnavailableReason != panel.UnavailableReason;
        if (unavailableChanged)
        {
            Control cause;
            if (panel.Failure is null)
            {
                cause = PanelLook
                    ? PanelParts.Note(panel.UnavailableReason ??
                        string.Empty)
                    : new TextBlock
                    {
                        Text = panel.UnavailableReason,
                        TextWrapping = TextWrapping.Wrap
                    };
            }
            else
            {
                // The failure surface's retry action runs RetryFailedAsync for this snapshot.
                cause = FailureCard.Surface(
                    FailureOf(panel),
                    shell.Publication,
                    shell.Get<IPluginManager>(),
                    shell.Overlays,
                    () => RetryFailedAsync(panel),
                    "This panel stopped working.",
                    PanelLook ? "panel-failure" : "surface-failure-card");
            }

            KeyedChildren.Apply(card.Card.Children, new Control[] { cause, card.Alert });
        }

        card.Panel = panel;
        // Only an error from a retry of this same panel id is shown; for any other panel the alert
        // is hidden.
        var reason = actionError?.Id == panel.Id ? actionError.Value.Message : null;
        card.Alert.Text = reason;
        card.Alert.IsVisible = reason is not null;
        return card;
    }

    private async Task SelectAsync(Tab tab)
    {
        // PanelSelected fires before the host call, so the owner reacts even if activation is
        // slow.
        PanelSelected?.Invoke();
        if (tab.Panel is { } panel)
        {
            await host.ActivateAsync(panel.Id);
            return;
        }

        await host.ShowAsync(tab.Target);
    }

    /// <summary>
    /// A result other than Opened, or any exception, becomes actionError, and the final Draw shows
    /// it on that panel's card.
    /// </summary>
    private async Task RetryAsync(Guid id)
    {
        actionError = null;
        try
        {
            var result = await host.RetryAsync(id);
            if (result.Status != PanelOpenStatus.Opened)
            {
                actionError = (id,
                    result.Diagnostic ??
                    "The plugin panel could not be retried.");
            }
        }
        catch (Exception failed)
        {
            actionError = (id,
                "Retrying the plugin panel failed " +
                ExceptionLogText.Cause(failed));
        }

        Draw();
    }

    /// <summary>
    /// Only called when panel.Failure is set. It prefers the failure recorded in shell.Failures for
    /// this generation and local id and otherwise builds a minimal one that carries the unavailable
    /// reason.
    /// </summary>
    private PluginSurfaceFailure FailureOf(PluginPanelSnapshot panel)
    {
        var failure = panel.Failure!;

        return shell.Failures.TryGet(
            failure.GenerationId,
            panel.Target.LocalId,
            out var fault)
            ? fault
            : new PluginSurfaceFailure(
                failure.Candidate.PluginId,
                failure.Candidate.Version,
                failure.GenerationId,
                panel.Target.LocalId,
                [],
                null,
                panel.UnavailableReason,
                null);
    }

    /// <summary>
    /// The recorded failure is removed before the retry, so the next failure card is built from a
    /// fresh record.
    /// </summary>
    private Task RetryFailedAsync(PluginPanelSnapshot panel)
    {
        if (panel.Failure is { } failure)
        {
            shell.Failures.Remove(failure.GenerationId, panel.Target.LocalId);
        }

        return RetryAsync(panel.Id);
    }

    /// <summary>
    /// Runs on the UI thread and replaces state with a fresh snapshot directly, so Draw sees the
    /// new panel without waiting for the next read. presentations.Add throws if the request id is
    /// already mounted. The wait on Mounted runs outside the UI-thread call; if mounting reports
    /// false, the presentation is removed and null is returned.
    /// </summary>
    async Task<IPluginPanelMount?> IPluginPanelRenderer.MountAsync(
        PluginPanelMountRequest request)
    {
        var next = await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var snapshot = await host.GetSnapshotAsync();
            var panels = new ShownList<PluginPanelSnapshot>(snapshot);
            var tabs = await ReadTabsAsync(snapshot);
            state = new Shown(panels, tabs, state.LocalDraws, state.Selections);
            HoldFocus();
            var mounted = new Presentation(this, request);
            presentations.Add(request.Id, mounted);
            mounted.Show();
            ReportMounted();
            DrawLocally();
            return mounted;
        });
        if (await next.Host!.Mounted)
        {
            return new Mount(this, next);
        }

        await RemoveAsync(next);
        return null;
    }

    /// <summary>
    /// The first call takes the hold, and each call posts a release at Background priority that
    /// runs only if no newer call came in. Example: two calls make focusHolds 2; the first release
    /// sees 1 and returns, and the second disposes the hold.
    /// </summary>
    private void HoldFocus()
    {
        focusHold ??= SurfaceFocus.Hold(this);
        var taken = ++focusHolds;
        Dispatcher.UIThread.Post(() =>
        {
            if (taken != focusHolds)
            {
                return;
            }

            focusHold?.Dispose();
            focusHold = null;
        }, DispatcherPriority.Background);
    }

    private void ReportMounted()
    {
        var value = presentations.Count > 0;
        if (value == mounted)
        {
            return;
        }

        mounted = value;
        MountedChanged?.Invoke(value);
    }

    /// <summary>
    /// Starts the report without awaiting it; ReportSurfaceFailureAsync handles its own exceptions.
    /// </summary>
    private void OnSurfaceFailed(Presentation current)
    {
        _ = ReportSurfaceFailureAsync(current);
    }

    private async Task ReportSurfaceFailureAsync(
        Presentation current)
    {
        try
        {
            await host.ReportComponentFailureAsync(
                current.Request.Id,
                current.Request.Generation.GenerationId);
        }
        catch (Exception failed)
        {
            // A failure to report the failure is logged in the generation's record instead of
            // being thrown.
            current.Request.Generation.Record(
                LogEventLevel.Error,
                "Surface",
                nameof(DockPanelsView),
                "Failure",
                "Failed",
                error: failed);
        }
    }

    /// <summary>
    /// Checks on the UI thread, before and after CloseAsync, that the dictionary still holds this
    /// exact presentation. That way a newer presentation under the same id is neither closed nor
    /// removed, and closing runs outside the UI-thread calls.
    /// </summary>
    private async Task RemoveAsync(Presentation expected)
    {
        // This local shadows the host field and holds the presentation's SurfaceHost, or null when
        // it is gone.
        var host = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!presentations.TryGetValue(expected.Request.Id,
                out var current) ||
                !ReferenceEquals(current, expected))
            {
                return null;
            }

            return expected.Host;
        });
        if (host is not null)
        {
            await host.CloseAsync();
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!presentations.TryGetValue(expected.Request.Id,
                out var current) ||
                !ReferenceEquals(current, expected))
            {
                return;
            }

            presentations.Remove(expected.Request.Id);
            // Clearing Host makes WatchAsync and ReloadAsync of this presentation treat it as no
            // longer current.
            expected.Host = null;
            ReportMounted();
            DrawLocally();
        });
    }

    /// <summary>
    /// One presentation per mount request. Body is created once and its content is replaced each
    /// time Show runs.
    /// </summary>
    private sealed class Presentation(
        DockPanelsView owner,
        PluginPanelMountRequest request)
    {
        internal PluginPanelMountRequest Request { get; } = request;
        internal CompositionTarget Body { get; } = new()
        {
            TargetName = owner.targetName,
            Scope = request.SurfaceContext.Scope,
            Classes = { "plugin-panel-body" }
        };
        internal SurfaceHost? Host { get; set; }
        internal AgentSurface? Surface { get; private set; }

        internal void Show()
        {
            // The factory receives each mount's lifetime token and keeps the created surface in
            // Surface for Mount's calls.
            var mounted = SurfaceViews.Host(
                owner.shell,
                Request.Generation,
                Request.SurfaceId,
                token =>
                {
                    Surface = SurfaceViews.Create(
                        owner.shell,
                        Request.ComponentType,
                        Request.Context,
                        Request.SurfaceContext with { Lifetime = token },
                        Request.Controller);
                    return Surface;
                },
                ReloadAsync);
            // Host is set before Mount and WatchAsync, so their identity checks compare against
            // this mount.
            Host = mounted;
            Body.Content = new TextSelectionScope { Child = mounted };
            mounted.Mount();
            WatchAsync(mounted);
        }

        /// <summary>
        /// After mounting ends, it redraws and reports a failure to the host only while this mount
        /// is still current, and only when shell.Failures holds a record for it.
        /// </summary>
        private async Task WatchAsync(SurfaceHost mounted)
        {
            var result = await mounted.Mounted;
            if (ReferenceEquals(Host, mounted))
            {
                owner.Draw();
            }

            if (!result &&
                ReferenceEquals(Host, mounted) &&
                owner.shell.Failures.TryGet(
                    Request.Generation.GenerationId,
                    Request.SurfaceId,
                    out _))
            {
                owner.OnSurfaceFailed(this);
            }
        }

        /// <summary>
        /// It clears the recorded failure and closes the current mount, then shows again only if
        /// Host was not replaced or cleared during the close.
        /// </summary>
        private async Task ReloadAsync()
        {
            var previous = Host;
            if (previous is null)
            {
                return;
            }

            owner.shell.Failures.Remove(
                Request.Generation.GenerationId,
                Request.SurfaceId);
            await previous.CloseAsync();
            if (ReferenceEquals(Host, previous))
            {
                Show();
            }
        }
    }

    /// <summary>
    /// Handle returned to the host; closed is set on disposal, so later invocations return false or
    /// do nothing.
    /// </summary>
    private sealed class Mount(DockPanelsView owner, Presentation presentation)
        : IPluginPanelMount
    {
        private bool closed;

        /// <summary>
        /// Cancellation is checked before entering the generation. The linked token ends when
        /// either the caller or the generation lifetime cancels, and the result is false when the
        /// surface is not an AgentPanel.
        /// </summary>
        public async Task<bool> DeliverInvocationAsync(
            PanelInvocation request,
            CancellationToken cancellationToken)
        {
            var lifetime = presentation.Request.Generation;
            cancellationToken.ThrowIfCancellationRequested();
            if (closed || !lifetime.TryEnter(
                    PluginInvocationKind.Callback,
                    out var invocation))
            {
                return false;
            }

            using (invocation)
            using (var linked = CancellationTokenSource
                       .CreateLinkedTokenSource(
                           cancellationToken,
                           lifetime.Lifetime))
            {
                return await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    owner.HoldFocus();
                    return presentation.Surface is AgentPanel panel &&
                        await panel.OnInvocationAsync(
                            request,
                            linked.Token);
                });
            }
        }

        /// <summary>
        /// Every exception thrown after entry is logged at Error and shown as a toast instead of
        /// reaching the caller; the Entered and Completed records bracket a successful call.
        /// </summary>
        public async Task InvokeIconAsync(
            CancellationToken cancellationToken)
        {
            var lifetime = presentation.Request.Generation;
            cancellationToken.ThrowIfCancellationRequested();
            if (closed || !lifetime.TryEnter(
                    PluginInvocationKind.Callback,
                    out var invocation))
            {
                return;
            }

            using (invocation)
            using (var linked = CancellationTokenSource
                       .CreateLinkedTokenSource(
                           cancellationToken,
                           lifetime.Lifetime))
            {
                lifetime.Record(LogEventLevel.Verbose, "Surface",
                    nameof(DockPanelsView), "Icon", "Entered",
                    invocationId: invocation.Id);
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (presentation.Surface is AgentPanel panel)
                        {
                            await panel.OnIconInvokedAsync(
                                linked.Token);
                        }
                    });
                    lifetime.Record(LogEventLevel.Verbose, "Surface",
                        nameof(DockPanelsView), "Icon", "Completed",
                        invocationId: invocation.Id);
                }
                catch (Exception failed)
                {
                    lifetime.Record(LogEventLevel.Error, "Surface",
                        nameof(DockPanelsView), "Icon", "Failed",
                        invocationId: invocation.Id, error: failed);
                    await owner.shell.Get<NotificationRouter>()
                        .NotifyAsync(new ToastNotification(
                            "Panel action failed",
                            $"{lifetime.PluginId}'s panel icon failed " +
                            ExceptionLogText.Cause(failed),
                            ToastLevel.Error));
                }
            }
        }

        /// <summary>
        /// closed is set before removal begins, so invocations that arrive during removal are
        /// turned away.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            closed = true;
            await owner.RemoveAsync(presentation);
        }
    }

    private sealed class UnavailableCard
    {
        /// <summary>
        /// Snapshot the card was last built for; UnavailableOf compares against it to decide
        /// whether to rebuild the cause.
        /// </summary>
        internal PluginPanelSnapshot? Panel { get; set; }
        internal StackPanel Card { get; } = new()
        {
            Spacing = 8
        };
        internal TextBlock Alert { get; } = new();
    }

    protected override void OnDetachedFromVisualTree(
        VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        registration?.Dispose();
        registration = null;
        focusHold?.Dispose();
        focusHold = null;
        // The values are copied because each RemoveAsync later removes its entry from the
        // dictionary.
        foreach (var presentation in presentations.Values.ToArray())
        {
            _ = RemoveAsync(presentation);
        }
    }

    /// <summary>
    /// The increment makes the next read's LocalDraws differ; the local Draw updates the UI at
    /// once, and Refresh asks the base class for a new read.
    /// </summary>
    private void DrawLocally()
    {
        localDraws++;
        Draw();
        Refresh();
    }

    protected override Task InitializeAsync(CancellationToken cancellationToken)
    {
        // ??= registers only once until detaching clears the registration.
        registration ??= host.AttachRenderer(this);
        return Task.CompletedTask;
    }
}
