/*
 * Builds the System Dashboard and keeps it in step with the plugin catalog. A catalog subscription
 * stores the newest pushed snapshot under a lock and calls Refresh. ReadAsync then combines the
 * publication snapshot with that pushed catalog, or with a fresh read when none is waiting, and
 * turns them into dashboard modules. Render lays those modules out as keyed cards in three boxes,
 * updates the alternates column and keeps any open detail dialog current. Swap requests arrive
 * from the alternates column, from drag drops and from the detail dialog. Core swaps are tracked
 * by operation id until the catalog reports how they ended; plugin and extension swaps report
 * their outcome as soon as the manager answers.
 */
namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

using System.Collections.Immutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Plugins.Dashboard;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

/// <summary>
/// The System Dashboard: three boxes of module cards, each card an indicator light and Alternate swap
/// choices, an alternates column beside the boxes, and a live log detail dialog per card.
/// </summary>
public sealed class SystemDashboardView : Watching<SystemDashboardView.Shown>
{
    /// <summary>
    /// Layout breakpoint: once the body is narrower than 900, for example 850, the alternates
    /// column moves below the boxes instead of beside them.
    /// </summary>
    const double NarrowWidth = 900;

    /// <summary>
    /// The order here is the index used by cards, nones and walls, and by Box and Render, so all
    /// four arrays line up entry for entry.
    /// </summary>
    static readonly (string Title, string Hint, DashboardGroup Group)[] Boxes =
    [
        ("Core modules", "Always on. Swap a version in from Alternates.", DashboardGroup.Core),
        ("Plugins", "In process. Click a light to switch a plugin on or off.", DashboardGroup.Plugin),
        ("Extensions", "Each in its own process. Click a light to switch an extension on or off.", DashboardGroup.Extension),
    ];
    static readonly ILogger Logger = Log.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.SystemDashboard");

    readonly ShellContext shell;
    readonly IPluginManager manager;
    readonly PluginPublicationState publication;
    readonly PluginHostOptions paths;
    readonly NotificationRouter notifications;
    readonly OverlayState overlays;
    readonly PluginLogBuffer? logs;
    readonly AlternatesColumn alternates;
    readonly Grid body = new();
    readonly KeyedViews<string, DashboardModule, ModuleCard>[] cards;
    readonly TextBlock[] nones = Boxes.Select(_ => Forms.Text("None installed.", "dashboard-box-hint")).ToArray();
    readonly WrapPanel[] walls = Boxes.Select(_ => Wall()).ToArray();
    /// <summary>
    /// Maps a core module id to the operation id of its pending swap, one entry per role;
    /// FinishWatchedAsync removes entries once the catalog reports a final phase.
    /// </summary>
    readonly Dictionary<string, System.Guid> watched = new(StringComparer.Ordinal);
    ModuleDetailDialog? detail;
    /// <summary>
    /// Starts at revision 0, so the first snapshot of any revision replaces it.
    /// </summary>
    PluginCatalogSnapshot catalog = new(0, false, false, [], [], null);
    /// <summary>
    /// The newest pushed snapshot not yet taken by ReadAsync; the subscription callback and
    /// ReadAsync read and write it only inside deliveryGate.
    /// </summary>
    PluginCatalogSnapshot? delivered;
    PluginPublication published = PluginPublication.Empty;
    ImmutableArray<DashboardModule> modules = [];
    /// <summary>
    /// Turns drag-drop tokens back into swap requests; rebuilt from the modules on every
    /// ApplyAsync, so tokens from earlier modules can stop resolving.
    /// </summary>
    SwapTokens tokens = SwapTokens.Empty;
    readonly System.Threading.Lock deliveryGate = new();

    /// <summary>Creates the dashboard, with the given host at the top of the boxes column.</summary>
    public SystemDashboardView(
        ShellContext shell,
        IPluginManager manager,
        PluginPublicationState publication,
        PluginHostOptions paths,
        NotificationRouter notifications,
        OverlayState overlays,
        HostBox host)
    {
        this.shell = shell;
        this.manager = manager;
        this.publication = publication;
        this.paths = paths;
        this.notifications = notifications;
        this.overlays = overlays;
        logs = shell.Services.GetService<PluginLogBuffer>();
        alternates = new AlternatesColumn(SwapAsync);
        cards = Boxes.Select(_ => new KeyedViews<string, DashboardModule, ModuleCard>(
            module => module.Id,
            module =>
            {
                string id = module.Id;
                // The card keeps only the id and looks it up again when clicked, so it acts on the
                // current module and falls back to the one it was built with if that id is gone.
                return new ModuleCard(module, action => ActAsync(Find(id) ?? module, action));
            },
            (card, module) => card.Update(module))).ToArray();

        var left = Forms.Stack(16, host);
        for (int index = 0; index < Boxes.Length; index++)
        {
            left.Children.Add(Box(index));
        }

        // The 300-wide column holds the alternates in the wide layout; the second row is used only
        // when Place puts the alternates under the boxes.
        body.ColumnDefinitions = new ColumnDefinitions("*,300");
        body.RowDefinitions = new RowDefinitions("Auto,Auto");
        body.Children.Add(left);
        body.Children.Add(alternates);
        body.Classes.Add("system-dashboard-body");
        // The wide layout holds until the first SizeChanged event reports a width.
        Place(narrow: false);
        body.SizeChanged += (_, args) => Place(narrow: args.NewSize.Width < NarrowWidth);
        // A dropped item carries a token, and DropAsync resolves it through the current tokens.
        ModuleSwapDrag.Attach(body, DropAsync);
        Content = body;
    }

    /// <inheritdoc />
    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        IAsyncDisposable subscription = await manager.SubscribeAsync(
            (changed, _) =>
            {
                lock (deliveryGate)
                {
                    // Keeps the highest revision seen: if revision 7 is waiting and revision 5
                    // then arrives, 7 stays.
                    if (delivered is null || changed.Snapshot.Revision >= delivered.Revision)
                    {
                        delivered = changed.Snapshot;
                    }
                }
                // Runs after the lock is released, so the refresh never waits inside the delivery
                // lock.
                Refresh();
                return ValueTask.CompletedTask;
            },
            cancellationToken);
        Own(subscription);
    }

    /// <inheritdoc />
    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // The publication snapshot is read first, so ApplyAsync builds modules from the
        // publication and catalog of this same read.
        published = await publication.GetSnapshotAsync(cancellationToken);
        PluginCatalogSnapshot? pushed;
        lock (deliveryGate)
        {
            // Taking the pushed snapshot and clearing it in one locked step means each push is
            // applied once; later reads fall back to asking the manager.
            pushed = delivered;
            delivered = null;
        }
        await ApplyAsync(pushed ?? await manager.ReadCatalogAsync(cancellationToken));
        return new Shown(new ShownList<DashboardModule>(modules));
    }

    /// <inheritdoc />
    protected override void Render(Shown? previous, Shown current)
    {
        for (int index = 0; index < Boxes.Length; index++)
        {
            // Modules whose group matches no box get no card, but they still go to the alternates
            // column below.
            var mine = current.Modules.Where(module => module.Group == Boxes[index].Group).ToArray();
            // Cards are keyed by module id, so a module that stays is updated in place and keeps
            // its card.
            cards[index].Apply(walls[index].Children, mine);
            // Each box shows either the "None installed." hint or its wall, never both.
            nones[index].IsVisible = mine.Length == 0;
            walls[index].IsVisible = mine.Length != 0;
        }
        alternates.Update(current.Modules);
        if (detail is not null)
        {
            DashboardModule? open = current.Modules.FirstOrDefault(module => module.Id == detail.ModuleId);
            if (open is not null)
            {
                // The dialog is updated only when its module differs from the previous render's
                // entry with the same id; on the first render previous is null, so it is always
                // updated.
                if (previous?.Modules.FirstOrDefault(module => module.Id == open.Id) != open)
                {
                    detail.Update(open);
                }
            }
            else
            {
                // The module shown in the dialog is gone, so the dialog is closed and forgotten.
                detail.Close();
                detail = null;
            }
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // A detached view closes its dialog so the dialog does not outlive the dashboard.
        detail?.Close();
        detail = null;
    }

    static WrapPanel Wall() => new() { ItemSpacing = 12, LineSpacing = 12, ItemWidth = 210, Classes = { "module-grid" } };

    Border Box(int index)
    {
        (string title, string hint, _) = Boxes[index];
        var panel = new DockPanel();
        var hintText = Forms.Text(hint, "dashboard-box-hint");
        // The hint is docked right and added before the title, so the title, as the last child,
        // fills the rest of the row.
        DockPanel.SetDock(hintText, Dock.Right);
        panel.Children.Add(hintText);
        panel.Children.Add(Forms.Text(title, "dashboard-box-title"));
        var box = new Border { Child = Forms.Stack(12, panel, Forms.Stack(0, nones[index], walls[index])), Classes = { "dashboard-box" } };
        AutomationProperties.SetName(box, title);
        return box;
    }

    void Place(bool narrow)
    {
        // Children[0] is the boxes stack, the first child added to body.
        Grid.SetColumnSpan(body.Children[0], narrow ? 2 : 1);
        Grid.SetColumn(alternates, narrow ? 0 : 1);
        Grid.SetColumnSpan(alternates, narrow ? 2 : 1);
        Grid.SetRow(alternates, narrow ? 1 : 0);
        alternates.Margin = narrow ? new Thickness(0, 16, 0, 0) : new Thickness(16, 0, 0, 0);
    }

    async Task ApplyAsync(PluginCatalogSnapshot snapshot)
    {
        // An older snapshot keeps the current catalog, but modules are still rebuilt because the
        // publication snapshot may have changed.
        if (snapshot.Revision >= catalog.Revision)
        {
            catalog = snapshot;
        }
        modules = DashboardModel.From(catalog, published, paths);
        tokens = SwapTokens.For(modules);
        // Each new catalog may carry the final phase of a watched core swap, so pending swaps are
        // checked here.
        await FinishWatchedAsync();
    }

    Task DropAsync(string token)
    {
        SwapRequest? request = tokens.Resolve(token);
        // A token that no longer resolves is ignored.
        return request is null ? Task.CompletedTask : SwapAsync(request);
    }

    async Task SwapAsync(SwapRequest request)
    {
        DashboardModule? module = Find(request.ModuleId);
        // Nothing happens if the module is unknown, is busy, or does not list the requested
        // candidate among its alternates.
        DashboardAlternate? alternate = module?.Light == ModuleLight.Busy
            ? null
            : module?.Alternates.FirstOrDefault(item => item.Candidate == request.Candidate);
        if (alternate is null)
        {
            return;
        }
        // Releasing a blocked candidate takes priority over swapping, whatever the group.
        if (alternate.CanRelease)
        {
            // module cannot be null here, because a non-null alternate was found through it.
            await ReleaseAsync(module!, request.Candidate);
        }
        else if (request.Group == DashboardGroup.Core)
        {
            await SwapCoreAsync(module!, request.Candidate);
        }
        else
        {
            await SwapFamilyAsync(module!, request.Candidate);
        }
    }

    async Task ReleaseAsync(DashboardModule module, CandidateKey candidate)
    {
        try
        {
            await manager.ReleaseBlockedCandidateAsync(candidate);
        }
        catch (InvalidOperationException error)
        {
            await RefusedAsync(module, error.Message);
        }
    }

    async Task SwapCoreAsync(DashboardModule module, CandidateKey candidate)
    {
        System.Guid? operation;
        try
        {
            operation = await manager.SelectCoreRoleAsync(module.Id, candidate);
        }
        catch (InvalidOperationException error)
        {
            await RefusedAsync(module, error.Message);
            return;
        }
        // A null operation id means there is nothing to watch, and the card is neither animated
        // nor toasted.
        if (operation is not { } accepted)
        {
            return;
        }
        // A newer core swap for the same role replaces the older operation id.
        watched[module.Id] = accepted;
        // Checked at once in case the catalog already holds the outcome.
        await FinishWatchedAsync();
    }

    async Task FinishWatchedAsync()
    {
        // Iterates over a copy because finished entries are removed from watched during the loop.
        foreach ((string roleId, System.Guid operation) in watched.ToArray())
        {
            CoreRoleSwitch? resolved = catalog.CoreRoles.FirstOrDefault(role => role.RoleId == roleId)?.LastSwitch;
            // The role's last switch may be missing or belong to another operation; such entries
            // and any non-final phase stay watched.
            if (resolved is null || resolved.OperationId != operation)
            {
                continue;
            }
            switch (resolved.Phase)
            {
                case CoreUpgradePhase.Committed:
                    watched.Remove(roleId);
                    Play(roleId, "swap-settle");
                    break;
                case CoreUpgradePhase.Recovered:
                case CoreUpgradePhase.Failed:
                    watched.Remove(roleId);
                    Play(roleId, "swap-shake");
                    break;
                case CoreUpgradePhase.Rejected:
                    watched.Remove(roleId);
                    DashboardModule? module = Find(roleId);
                    if (module is not null)
                    {
                        await RefusedAsync(module, resolved.Diagnostic?.Message ?? resolved.Phase.ToString());
                    }
                    break;
            }
        }
    }

    async Task SwapFamilyAsync(DashboardModule module, CandidateKey candidate)
    {
        PluginFamilySnapshot? family = Family(module.Id);
        if (family is null)
        {
            return;
        }
        ImmutableArray<PluginActivationResult> results;
        try
        {
            results = await manager.SelectAsync(module.Id, PluginTurnOn.SelectionFor(family, candidate));
        }
        catch (Exception error) when (error is ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            await RefusedAsync(module, error.Message);
            return;
        }
        if (results.IsDefaultOrEmpty)
        {
            return;
        }
        // Success is the requested candidate loading; a different candidate loading is a fallback;
        // no Loaded result is a refusal using the first non-blank diagnostic, or else the first
        // result's outcome.
        PluginActivationResult? result = results.FirstOrDefault(item => item.Outcome == PluginActivationOutcome.Loaded);
        if (result?.Candidate == candidate)
        {
            Play(module.Id, "swap-settle");
            await NotifyAsync($"{module.Name} v{candidate.Version} is running", "It loaded.", ToastLevel.Success);
        }
        else if (result is not null)
        {
            Play(module.Id, "swap-shake");
            await NotifyAsync($"{module.Name} v{candidate.Version} failed to load", $"v{result.Candidate.Version} is running instead.", ToastLevel.Error);
        }
        else
        {
            await RefusedAsync(module, results.Select(item => item.Diagnostic).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? results[0].Outcome.ToString());
        }
    }

    async Task ActAsync(DashboardModule module, ModuleCardAction action)
    {
        switch (action)
        {
            case ModuleCardAction.OpenDetail:
                OpenDetail(module);
                break;
            case ModuleCardAction.OpenSettings:
                // Cards without a settings page ignore the settings action.
                PluginSettingsPageSurface? page = module.SettingsPage;
                if (page is not null)
                {
                    overlays.SelectSettingsTab(page.TabValue);
                }
                break;
            case ModuleCardAction.ToggleLight:
                // Modules that cannot be switched, the core modules, get an explanatory toast
                // instead of a toggle.
                if (!module.CanSwitch)
                {
                    await NotifyAsync($"{module.Name} is a core module", "Swap it from Alternates. Core modules cannot be switched off.", ToastLevel.Info);
                }
                else if (module.Light == ModuleLight.Failed)
                {
                    // A failed module opens its detail instead of being toggled.
                    OpenDetail(module);
                }
                else
                {
                    await ToggleAsync(module);
                }
                break;
        }
    }

    void OpenDetail(DashboardModule module)
    {
        // Only one detail dialog is open at a time.
        detail?.Close();
        // Declared before Open so the close callback can compare against it; an older dialog
        // closing late then cannot clear a newer one.
        ModuleDetailDialog? opened = null;
        opened = ModuleDetailDialog.Open(
            shell.Get<ModalLayer>(),
            module,
            logs,
            SwapAsync,
            () =>
            {
                if (ReferenceEquals(detail, opened))
                {
                    detail = null;
                }
                return Task.CompletedTask;
            });
        detail = opened;
    }

    async Task ToggleAsync(DashboardModule module)
    {
        PluginFamilySnapshot? family = Family(module.Id);
        if (family is null)
        {
            return;
        }
        // Only an Off light switches the module on; every other light switches it off.
        bool on = module.Light == ModuleLight.Off;
        try
        {
            if (on)
            {
                // Uses the family's selected candidate, or else the first installed candidate
                // after sorting descending with the NewestFirst comparer; with no installed
                // candidate the toggle does nothing.
                CandidateKey? candidate = family.SelectedCandidate
                    ?? family.Candidates.Where(item => item.Installed).Select(item => item.Candidate).OrderByDescending(key => key, PluginList.NewestFirst.Instance).FirstOrDefault();
                if (candidate is null)
                {
                    return;
                }
                await manager.EnableAsync(module.Id, PluginTurnOn.SelectionFor(family, candidate));
            }
            else
            {
                await manager.DisableAsync(module.Id);
            }
        }
        catch (Exception error) when (error is ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            // A failed switch is logged with the plugin id and shown as an error toast; the
            // success toast has an empty body.
            Logger.ForContext("PluginId", module.Id).Error(error, "The System Dashboard could not switch {PluginId} {State}", module.Id, on ? "on" : "off");
            await NotifyAsync($"{module.Name} was not switched {(on ? "on" : "off")}", error.Message, ToastLevel.Error);
            return;
        }
        await NotifyAsync($"{module.Name} switched {(on ? "on" : "off")}", string.Empty, ToastLevel.Info);
    }

    Task RefusedAsync(DashboardModule module, string reason)
    {
        // Every refusal shakes the card and shows an error toast with the reason.
        Play(module.Id, "swap-shake");
        return NotifyAsync($"{module.Name} was not swapped", reason, ToastLevel.Error);
    }

    async Task NotifyAsync(string title, string body, ToastLevel level)
    {
        await notifications.NotifyAsync(new ToastNotification(title, body, level));
    }

    void Play(string moduleId, string name)
    {
        // Searches the boxes for a card with this id; with no card the animation is skipped.
        ModuleCard? card = cards
            .Select(box => box.Find(moduleId))
            .OfType<ModuleCard>()
            .FirstOrDefault();
        card?.Play(name);
    }

    /// <summary>
    /// Looks up the modules built by the latest ApplyAsync.
    /// </summary>
    DashboardModule? Find(string moduleId) => modules.FirstOrDefault(module => module.Id == moduleId);

    /// <summary>
    /// Looks up the current catalog, which may be newer than the module the caller holds.
    /// </summary>
    PluginFamilySnapshot? Family(string pluginId) => catalog.Families.FirstOrDefault(family => family.PluginId == pluginId);

    /// <summary>
    /// The state handed to Render: the modules from the latest ReadAsync.
    /// </summary>
    public sealed record Shown(ShownList<DashboardModule> Modules);
}
