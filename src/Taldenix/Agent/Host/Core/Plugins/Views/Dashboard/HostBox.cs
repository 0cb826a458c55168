/*
 * Shows a dashboard panel with the host's health light, version and health level, uptime, running
 * sessions, connectors up and bus topic count. Plugin catalog changes pushed by the manager are
 * parked in a lock-guarded field and followed by a Refresh call. ReadAsync consumes that parked
 * snapshot, or reads the catalog itself when none is waiting, then gathers the remaining figures
 * into one Shown record. Render writes that record into the text blocks. A one-second timer
 * redraws uptime between renders, but only when a start time is known.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Common.UI.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

public sealed class HostBox :
    Watching<HostBox.Shown>
{
    private readonly ISessionsView sessions;
    private readonly PluginPublicationState publication;
    private readonly ApplicationLifetime application;
    private readonly IPluginManager manager;
    private readonly ToolSourceSwitches switches;
    private readonly TimeProvider clock;
    private readonly string version;
    /// <summary>
    /// Stays null when no IApplicationRunRecords service is registered; the uptime stat is then
    /// left out of the layout and the timer is never started.
    /// </summary>
    private readonly DateTimeOffset? started;
    private readonly ContentControl light = new();
    private readonly TextBlock versionLine =
        Forms.Text(string.Empty, "host-version");
    private readonly TextBlock uptime = Forms.Text(string.Empty, "host-stat-value");
    private readonly TextBlock sessionsRunning =
        Forms.Text(string.Empty, "host-stat-value");
    private readonly TextBlock connectors =
        Forms.Text(string.Empty, "host-stat-value");
    private readonly TextBlock topics = Forms.Text(string.Empty, "host-stat-value");
    private readonly DispatcherTimer ticking = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Starts at revision 0, so the first real snapshot with any revision of 0 or more replaces it.
    /// </summary>
    private PluginCatalogSnapshot catalog = new(
        0,
        false,
        false,
        [],
        [],
        null);
    private readonly Lock deliveryGate = new();
    /// <summary>
    /// Holds the newest snapshot pushed by the subscription that ReadAsync has not yet taken; it is
    /// only touched inside deliveryGate.
    /// </summary>
    private PluginCatalogSnapshot? delivered;

    public HostBox(
        ShellContext shell,
        ISessionsView sessions,
        PluginPublicationState publication,
        ApplicationLifetime application,
        IPluginManager manager,
        ToolSourceSwitches switches,
        TimeProvider clock)
    {
        this.sessions = sessions;
        this.publication = publication;
        this.application = application;
        this.manager = manager;
        this.switches = switches;
        this.clock = clock;
        version = "v" + ApplicationVersion.Describe(
            typeof(ShellContext).Assembly);
        started = shell.Services.GetService<IApplicationRunRecords>()?
            .Read().Current.Started;
        ticking.Tick += (_, _) => ShowUptime();
        var state = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        state.Children.Add(light);
        state.Children.Add(Forms.Stack(2,
            Forms.Text("Host", "dashboard-box-title"), versionLine));
        var stats = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8
        };
        stats.Classes.Add("host-stats");
        if (started.HasValue)
            stats.Children.Add(Stat("Uptime", uptime));
        stats.Children.Add(Stat("Sessions running", sessionsRunning));
        stats.Children.Add(Stat("Connectors up", connectors));
        stats.Children.Add(Stat("Bus topics", topics));
        var content = new WrapPanel
        {
            ItemSpacing = 16,
            LineSpacing = 12
        };
        content.Children.Add(state);
        content.Children.Add(stats);
        var box = new Border
        {
            Child = content
        };
        box.Classes.Add("dashboard-box");
        box.Classes.Add("host-box");
        AutomationProperties.SetName(box, "Host");
        Content = box;
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        Own(await manager.SubscribeAsync(
            (changed, _) =>
            {
                lock (deliveryGate)
                {
                    // Keeps a pushed snapshot only if it is at least as new as the parked one, so
                    // late deliveries cannot step back: with revision 5 parked, an incoming
                    // revision 4 is dropped.
                    if (delivered is null || changed.Snapshot.Revision >= delivered.Revision)
                        delivered = changed.Snapshot;
                }
                Refresh();
                return ValueTask.CompletedTask;
            },
            cancellationToken));
        if (started.HasValue)
            ticking.Start();
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var state = await application.GetStateAsync(cancellationToken);
        PluginCatalogSnapshot? pending;
        lock (deliveryGate)
        {
            // Taking and clearing the field together means each pushed snapshot is used once; the
            // next read with nothing parked falls back to ReadCatalogAsync.
            pending = delivered;
            delivered = null;
        }
        var next = pending ?? await manager.ReadCatalogAsync(cancellationToken);
        // Applies the same revision check to the kept catalog, so an older read never replaces a
        // newer one.
        if (next.Revision >= catalog.Revision)
            catalog = next;
        var published = await publication.GetSnapshotAsync(cancellationToken);
        var navigation = sessions.Navigation;
        // Guid.Empty stands for no selected project; the filter below then passes every instance
        // and the disabled switches are ignored.
        var project = navigation.SelectedProjectId ?? Guid.Empty;
        var disabled = await switches.GetDisabledAsync(cancellationToken);
        var instances = ToolSourceCatalog.From(published)
            .SelectMany(source => source.Instances
                .Where(instance => project == Guid.Empty ||
                    !disabled.Contains(ToolSourceSwitch.For(
                        source.PluginId,
                        source.SourceId,
                        instance.SourceKey,
                        instance.ControlKey,
                        project))))
            .ToArray();
        var health = HostHealth.From(state, catalog);
        var announcedTopics = BusCatalog.From(published).Length
            .ToString(CultureInfo.InvariantCulture);
        // Counts sessions whose Attention.Busy is set, summed across all project rosters.
        var runningSessions = navigation.Projects.Sum(roster =>
            roster.Sessions.Count(session => session.Attention.Busy))
            .ToString(CultureInfo.InvariantCulture);
        // Available instances over all counted instances, for example 3 available out of 5 gives
        // "3 / 5".
        var up = $"{instances.Count(instance =>
            instance.State == Taldenix.Agent.Sdk.ToolSourceState.Available)} / {instances.Length}";
        return new Shown(health, announcedTopics, runningSessions, up);
    }

    protected override void Render(Shown previous, Shown current)
    {
        var health = current.Health;
        versionLine.Text = version + " · " + health.Level.ToString().ToLowerInvariant();
        // The light is rebuilt only when health differs from the previous render's value; on the
        // first render previous is null, so the light is always built then.
        if (previous?.Health != health)
            light.Content = new StatusLight(health.Level switch
            {
                    HostHealthLevel.Healthy => StatusLightState.Active,
                    HostHealthLevel.Degraded => StatusLightState.Fallback,
                    _ => StatusLightState.Failed
                },
                health.Reason ?? "Healthy",
                "host");
        topics.Text = current.Topics;
        sessionsRunning.Text = current.SessionsRunning;
        connectors.Text = current.Connectors;
        // Uptime is also redrawn on each render, so it does not wait for the next timer tick.
        ShowUptime();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Stops the one-second ticks once the box leaves the visual tree.
        ticking.Stop();
    }

    private void ShowUptime()
    {
        if (started is not { } running)
            return;
        var elapsed = clock.GetUtcNow() - running;
        // Clamps to zero when the clock reads earlier than the recorded start time.
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;
        // Under an hour it shows minutes and seconds, for example "45m 7s". From one hour on it
        // shows whole hours and minutes, so 26 hours 3 minutes gives TotalHours 26.05, truncated
        // to "26h 3m".
        uptime.Text = elapsed < TimeSpan.FromHours(1)
            ? $"{elapsed.Minutes}m {elapsed.Seconds}s"
            : $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
    }

    /// <summary>
    /// Builds one stat tile with the live value above its upper-cased label.
    /// </summary>
    private static Border Stat(string name, TextBlock value)
    {
        var item = new Border
        {
            Child = Forms.Stack(2, value, Forms.Text(name.ToUpperInvariant(), "host-stat-name"))
        };
        item.Classes.Add("host-stat");
        return item;
    }

    /// <summary>
    /// One snapshot of everything the box reports.
    /// </summary>
    public sealed record Shown(
        HostHealth Health,
        string Topics,
        string SessionsRunning,
        string Connectors);
}
