/*
 * Lists the installed plugins from the plugin manager's catalog and lets the operator turn them on
 * or off, open their log, details, settings and version sheet, import archives and remove
 * versions. Catalog snapshots arrive two ways: a full read on the first ReadAsync, and change
 * callbacks parked under a lock until the next read. Take keeps only the newest revision, and
 * Rebuild turns it into row models. ReadAsync joins those rows with the shared view state in views
 * into one Shown value, and Render applies that value to the controls. Actions write view state
 * through views.Update or run through RunAsync, which tracks busy plugins and records failures
 * that later reads show as messages.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Collections.Immutable;
using System.Threading;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>The Plugins page: every installed plugin with its versions.</summary>
public sealed class PluginManagementPage : Watching<PluginManagementPage.Shown>
{
    /// <summary>
    /// Every log entry carries this fixed source context; Fail adds the operation and plugin id to
    /// each entry.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.ManagementPage");
    private readonly IPluginManager manager;
    private readonly PluginHostOptions paths;
    private readonly PluginManagementViews views;
    private readonly OverlayState overlays;
    private readonly IFilePicker picker;
    private readonly ShellContext shell;
    private readonly ModalLayer layer;
    private readonly PluginLogBuffer logs;
    /// <summary>
    /// Plugin ids with an action running through RunAsync. IsBusy also treats a closing catalog or
    /// a request already in progress in the family as busy.
    /// </summary>
    private readonly HashSet<string> busyPlugins = new(StringComparer.Ordinal);
    /// <summary>
    /// Last failure message per plugin id, written by Fail and passed to PluginList.Build, so the
    /// next Rebuild shows it on that plugin's row. RunAsync drops the entry when a new action
    /// starts.
    /// </summary>
    private readonly Dictionary<string, string> actionErrors = new(StringComparer.Ordinal);
    private readonly TextBlock counts = new();
    private readonly StackPanel messages = Forms.Stack(4);
    private readonly ContentControl body = new();
    private readonly StackPanel list = new();
    private readonly Button import;
    private readonly TextBlock none = Forms.Text("No plugins installed.");
    private readonly StackPanel rowsPanel = new();
    /// <summary>
    /// Row controls keyed by plugin id, so a plugin's row survives renders and is only updated in
    /// place.
    /// </summary>
    private readonly KeyedViews<string, RowShown, UiRegion> rowViews;
    /// <summary>
    /// Replaced by a fresh control each time a new version sheet opens; ShowVersions fills it with
    /// the version grid.
    /// </summary>
    private ContentControl versionsBody = new();

    /// <summary>
    /// Empty placeholder until the first real snapshot; Take accepts any snapshot whose revision is
    /// not lower than this one's.
    /// </summary>
    private PluginCatalogSnapshot catalog = new(0, false, false, [], [], null);
    private ImmutableArray<PluginRowModel> rows = [];
    /// <summary>
    /// Set by InitializeAsync so that only the first ReadAsync reads the whole catalog; later
    /// changes come through the subscription.
    /// </summary>
    private bool readCatalog;
    /// <summary>
    /// Publication the settings sections were built from. It is compared by reference, so the
    /// sections are rebuilt only when the shell hands out a different snapshot object.
    /// </summary>
    private PluginPublication? sectionsFrom;
    /// <summary>
    /// Plugin id to settings section. A row offers its settings action only when its id is a key
    /// here.
    /// </summary>
    private ImmutableDictionary<string, string> settingsSections = ImmutableDictionary<string, string>.Empty;
    private string? globalError;
    private PluginImportResult? importResult;
    private bool importReloaded;        // the last import replaced a candidate that was running
    /// <summary>
    /// True while an import or a load-log clear runs; it disables the import button, and the clear
    /// button when the messages are rebuilt.
    /// </summary>
    private bool rescanBusy;
    /// <summary>
    /// Last shell role request already acted on, so the same request does not reopen a version
    /// panel the operator has closed.
    /// </summary>
    private string? focusedRole;
    /// <summary>
    /// Candidate whose removal dialog is open, so repeated renders with the same PendingRemoval do
    /// not open a second dialog.
    /// </summary>
    private CandidateKey? removing;
    private Sheet? versionsSheet;      // the open per-plugin version sheet
    private string? versionsFor;       // which plugin the open sheet is for
    /// <summary>
    /// The open profiles panel, kept so each render can hand it the current catalog; null when none
    /// is open.
    /// </summary>
    private PluginProfilesPanel? profiles;
    // A catalog change delivered on another thread is parked under the gate and taken on the next read.
    private PluginCatalogSnapshot? delivered;
    private readonly Lock deliveryGate = new();

    public PluginManagementPage(IPluginManager manager, PluginHostOptions paths, PluginManagementViews views, OverlayState overlays, IFilePicker picker, ShellContext shell)
    {
        this.manager = manager;
        this.paths = paths;
        this.views = views;
        this.overlays = overlays;
        this.picker = picker;
        this.shell = shell;
        layer = shell.Get<ModalLayer>();
        // Without a registered buffer the page uses its own empty one, so log views and error
        // counts start empty.
        logs = shell.Services.GetService<PluginLogBuffer>() ?? new PluginLogBuffer();
        import = Forms.Button("Install from file…", "primary", ImportAsync);
        counts.Classes.Add("plugin-counts");
        counts.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Rows are keyed by plugin id. New keys get a region from NewRow, and existing ones are
        // updated through the RowView stored in the region's Tag.
        rowViews = new KeyedViews<string, RowShown, UiRegion>(
            row => row.Model.PluginId,
            NewRow,
            (region, row) => ((RowView)region.Tag!).Show(row));
        AutomationProperties.SetName(list, "Installed plugins");
        // The empty notice and the rows panel are both kept in the list; Render toggles the notice
        // rather than swapping children.
        list.Children.Add(none);
        list.Children.Add(rowsPanel);

        // The action buttons are docked to the right; counts is added last, so it takes the
        // remaining width.
        var header = new DockPanel();
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        actions.Children.Add(Forms.Button("Profiles", "secondary", OpenProfiles));
        actions.Children.Add(import);
        DockPanel.SetDock(actions, Avalonia.Controls.Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(counts);
        Content = Forms.Stack(12, header, messages, body);
    }

    protected override IEnumerable<UiChangeSubscription> Owners => [new(views.SubscribeChangesAsync)];

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        readCatalog = true;
        // The callback may run off the UI thread, so it only parks the snapshot under the gate and
        // asks for a refresh; ReadAsync takes it later.
        var subscription = await manager.SubscribeAsync((changed, _) =>
        {
            lock (deliveryGate)
            {
                // Keeps the highest parked revision: with revision 7 parked, an arriving 6 is
                // dropped and an 8 replaces it. An equal revision replaces too.
                if (delivered is null || changed.Snapshot.Revision >= delivered.Revision) delivered = changed.Snapshot;
            }
            Refresh();
            return ValueTask.CompletedTask;
        }, cancellationToken);
        // The subscription is handed to Own rather than kept in a field.
        Own(subscription);
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        if (readCatalog)
        {
            readCatalog = false;
            // Any failure other than cancellation becomes a page-level error through Fail (no
            // plugin id), and the read continues with the catalog already held.
            try { Take(await manager.ReadCatalogAsync(cancellationToken)); }
            catch (Exception exception) when (exception is not OperationCanceledException) { Fail("ReadCatalog", null, exception); }
        }
        PluginCatalogSnapshot? parked;
        // Taking and clearing under the gate in one step means a snapshot delivered right after is
        // parked for the next read, not lost.
        lock (deliveryGate) { parked = delivered; delivered = null; }
        // Take also compares against the current catalog, so a parked snapshot older than the full
        // read is ignored.
        if (parked is not null) Take(parked);
        // Rows are rebuilt on every read, not only on catalog changes, because busy flags, action
        // errors and log error counts feed into them too.
        Rebuild();
        var publication = await shell.Publication.GetSnapshotAsync(cancellationToken);
        if (!ReferenceEquals(publication, sectionsFrom))
        {
            var built = publication;
            var sections = await shell.Get<ISettingsProvider>().ReadSectionsAsync(cancellationToken);
            var laid = await SettingsLayout.BuildAsync(built, sections, shell.Get<DeclaredSecrets>(), false, false, cancellationToken);
            var sectionsBuilder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
            // Only plugins in the publication's generations get a section; a plugin for which
            // ForPlugin returns null gets no key, and its row's settings action then does nothing.
            foreach (var pluginId in publication.Generations.Keys)
            {
                var section = SettingsLayout.ForPlugin(laid, publication, pluginId);
                if (section is not null) sectionsBuilder[pluginId] = section;
            }
            settingsSections = sectionsBuilder.ToImmutable();
            sectionsFrom = publication;
        }
        var state = views.State;
        // Example: 3 rows with one Problem chip gives "3 installed · 1 needs attention"; with two
        // it reads "2 need".
        var attention = rows.Count(row => row.Chip == PluginChip.Problem);
        // If the open-versions id names no listed plugin, openRow is null, Versions becomes null
        // and ShowVersions closes the sheet.
        var openRow = state.OpenVersions is not { } openId ? null : rows.FirstOrDefault(item => item.PluginId == openId);
        return new Shown(
            !rescanBusy,
            $"{rows.Length} installed · {attention} {(attention == 1 ? "needs" : "need")} attention",
            new ShownList<PageMessage>(Messages()),
            new ShownList<RowShown>(rows.Select(row => new RowShown(row, IsBusy(row.PluginId), settingsSections.ContainsKey(row.PluginId)))),
            state.OpenLog,
            state.OpenVersions,
            openRow is null ? null : new VersionsShown(openRow, new ShownList<CandidateKey>(state.ExpandedVersions), IsBusy(openRow.PluginId)),
            state.PendingRemoval);
    }

    protected override void Render(Shown? previous, Shown current)
    {
        import.IsEnabled = current.ImportEnabled;
        counts.Text = current.Counts;
        // Messages are rebuilt only when the new list differs from the previous render's, so
        // unchanged renders keep the existing message controls.
        if (previous?.Messages != current.Messages) ShowMessages(current.Messages);
        if (current.OpenLog is { } logId)
        {
            // Keep the open log view across unrelated renders.
            if (body.Content is not PluginLogView open || open.PluginId != logId)
                body.Content = new PluginLogView(logId, current.Rows.FirstOrDefault(row => row.Model.PluginId == logId)?.Model.Name ?? logId, logs, () =>
                    views.Update(state => state with { OpenLog = null }));
        }
        else body.Content = list;

        none.IsVisible = current.Rows.Count == 0;
        // Rows added, removed or changed are applied by key: rows that already exist get updated,
        // not rebuilt.
        rowViews.Apply(rowsPanel.Children, current.Rows);
        ShowVersions(previous, current);
        // Pushes the latest catalog into an open profiles panel on every render.
        if (profiles is not null) profiles.Catalog = catalog;

        // A new removal target starts its dialog without awaiting it; removing blocks a second
        // start until AskRemovalAsync clears it.
        if (current.PendingRemoval is { } target && target != removing)
        {
            removing = target;
            _ = AskRemovalAsync(target);
        }
    }

    /// <summary>The page's one-line messages, in order: the last import's result, the saved choices
    /// that could not be read, the set-aside values, the load log, the catalog's own discovery
    /// problems, and this page's last failure.</summary>
    private List<PageMessage> Messages()
    {
        var all = new List<PageMessage>();
        if (importResult is { } result)
        {
            // Three outcomes: no candidate means nothing was installed; a candidate that was
            // running before the import is reported as replaced and reloaded; anything else as
            // imported into its installed source.
            all.Add(new PageMessage(
                result.Candidate is null ? "The archive was not installed." : importReloaded ? $"Replaced {result.Candidate.PluginId} {result.Candidate.Version} and reloaded it." : $"Imported {result.Candidate.PluginId} {result.Candidate.Version} into {result.InstalledSource}.", null));
            // IsDefaultOrEmpty also covers an uninitialized array. Example: one skipped library
            // reads "Skipped 1 library …", two read "libraries".
            if (!result.SkippedLibraries.IsDefaultOrEmpty) all.Add(new PageMessage($"Skipped {result.SkippedLibraries.Length} {(result.SkippedLibraries.Length == 1 ? "library" : "libraries")} the app already supplies: {string.Join(", ", result.SkippedLibraries)}.", "plugin-import-skipped"));
            all.AddRange(result.Problems.Select(problem => new PageMessage(problem.ToString(), "error")));
        }

        // Shown as an error whenever the catalog reports the saved choices as unreadable.
        if (catalog.UnreadableChoices is { } unreadable)
            all.Add(new PageMessage("The saved plugin choices could not be read: " + unreadable + " The app is running on the packages it ships with, and it saves no plugin choice until the saved value is corrected.", "error"));

        foreach (var setAside in catalog.SetAside) all.Add(new PageMessage(setAside.ToString() ?? string.Empty, "error"));

        all.AddRange(LoadLogMessages(catalog));

        all.AddRange(catalog.Problems.Select(problem => new PageMessage(problem.ToString(), "error")));
        if (globalError is not null) all.Add(new PageMessage(globalError, "error"));
        return all;
    }

    /// <summary>
    /// The load-log lines and the Clear load log action: the recovery data problem first, then the
    /// blocked versions notice.
    /// </summary>
    internal static IEnumerable<PageMessage> LoadLogMessages(PluginCatalogSnapshot catalog)
    {
        // The blocked-versions notice is computed once and used both for its own line and for
        // deciding whether to add the clear action.
        ArgumentNullException.ThrowIfNull(catalog);
        var held = PluginList.BlockedVersionsNotice(catalog);
        if (catalog.RecoveryProblem is { } damage) yield return new PageMessage($"Recovery data problem: {damage}", "error");
        if (held is not null) yield return new PageMessage(held, "error");
        // A trailing placeholder with ClearLoadLog set becomes the Clear load log button in
        // ShowMessages. It is added only after at least one of the two lines: a recovery problem
        // alone gives its error line and then the button.
        if (catalog.RecoveryProblem is not null || held is not null) yield return new PageMessage(string.Empty, null, true);
    }

    private void ShowMessages(ShownList<PageMessage> lines)
    {
        // The whole message stack is recreated each time; messages keep no controls between
        // renders.
        messages.Children.Clear();
        foreach (var line in lines)
        {
            if (line.ClearLoadLog)
            {
                // The button's enabled state is fixed when it is created, from rescanBusy at that
                // moment.
                var clear = Forms.Button("Clear load log", "destructive", ClearLoadLogAsync, ButtonSize.Small, !rescanBusy);
                clear.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                messages.Children.Add(clear);
            }
            else messages.Children.Add(line.Kind is not null ? Forms.Text(line.Text, line.Kind) : Forms.Text(line.Text));
        }
        // The stack is hidden when there is nothing to show, so it takes no space.
        messages.IsVisible = lines.Count > 0;
    }

    private UiRegion NewRow(RowShown shown)
    {
        var id = shown.Model.PluginId;
        // The callbacks capture only the plugin id and look the row up again with RowOf when
        // clicked, because the region outlives the model it was built from. Core plugins get no
        // turn-on/off action.
        var actions = new PluginRowActions(
            () => views.Update(state => state with { OpenLog = id }),
            () => views.Update(state => state with { OpenVersions = id }),
            shown.Model.IsCore ? null : () => { var current = RowOf(id); return current is null ? Task.CompletedTask : TurnAsync(current); },
            () => { if (RowOf(id) is { } current) new Sheet(layer, current.Name + " details", PluginDetails.Build(current), null, null, null, "sheet", "plugin-details", size: DialogSize.Medium).Show(); },
            () => { if (settingsSections.GetValueOrDefault(id) is { } section) overlays.SelectSettingsTab(section); });
        var view = new RowView(shown);
        // The RowView rides in Tag so the keyed update in the constructor can reach it.
        return new UiRegion("Plugins page row " + id, () => view.Build(actions)) { Tag = view };
    }

    private PluginRowModel? RowOf(string pluginId) => rows.FirstOrDefault(row => row.PluginId == pluginId);

    /// <summary>Shows the page's own version sheet, changed in place while it stays open.</summary>
    private void ShowVersions(Shown? previous, Shown current)
    {
        var open = current.Versions;
        if (open is null)
        {
            // Any open sheet is closed when there is nothing to show in it.
            CloseVersions();
            // A version panel whose plugin is not listed is closed, but only once the catalog is read.
            if (current.OpenVersions is not null && catalog.IsInitialized)
                views.Update(state => state with { OpenVersions = null });
            return;
        }
        var row = open.Row;
        // A new sheet opens when none is open or the open one is for another plugin; an open sheet
        // for the same plugin is reused.
        if (versionsSheet is null || versionsFor != row.PluginId)
        {
            CloseVersions();
            versionsFor = row.PluginId;
            versionsSheet = new Sheet(layer, row.Name + " versions", versionsBody = new ContentControl(), null, null, null, "sheet", "plugin-versions", size: DialogSize.Wide)
            {
                Dismissed = () =>
                {
                    // Dismissing the sheet clears the page fields and the shared view state, so
                    // the next render does not reopen it.
                    versionsSheet = null;
                    versionsFor = null;
                    views.Update(state => state with { OpenVersions = null });
                    return Task.CompletedTask;
                },
            };
            versionsSheet.Show();
        }
        else if (previous?.Versions == open) return;
        // The grid is rebuilt in place inside the open sheet. Its actions capture this render's
        // row, so a later render rebuilds them with the newer row.
        versionsBody.Content = PluginVersionGrid.Build(row, [.. open.Expanded], open.Busy, new PluginVersionActions(
            ToggleVersion,
            (version, value) => FallbackAsync(row, version, value),
            version => ActivateAsync(row, version),
            version => DeactivateAsync(row, version),
            version => RequestRemoval(row, version),
            version => RetryAsync(row, version),
            version => ReleaseAsync(row, version)));
    }

    private void CloseVersions()
    {
        if (versionsSheet is not { } sheet) return;
        // The fields are cleared before the sheet closes, so the next ShowVersions sees no sheet
        // and opens a new one.
        versionsSheet = null;
        versionsFor = null;
        sheet.Answered();
        sheet.Close();
    }

    /// <summary>A page taken out of the window (a core switch rebuilds the settings' plugin pages) closes its
    /// version sheet, which it no longer updates; the open plugin stays in the view state, so the page shown
    /// next opens the sheet again on its own catalog.</summary>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        CloseVersions();
    }

    private void OpenProfiles()
    {
        // Each call makes a new panel. The dismiss handler clears profiles only if it still points
        // to this panel, so closing an older sheet does not detach a newer one.
        var panel = new PluginProfilesPanel(manager, views, layer) { Catalog = catalog };
        profiles = panel;
        new Sheet(layer, "Plugin profiles", panel, null, null, null, "sheet", "plugin-profiles", size: DialogSize.Wide) { Dismissed = () => { if (ReferenceEquals(profiles, panel)) profiles = null; return Task.CompletedTask; } }.Show();
    }

    private void Take(PluginCatalogSnapshot snapshot)
    {
        // Snapshots are kept only if they are not older than the current one, whichever path
        // delivered them.
        if (snapshot.Revision >= catalog.Revision) catalog = snapshot;
    }

    private void Rebuild()
    {
        try
        {
            // Builds the rows from the catalog, the log buffer's error counts and the per-plugin
            // errors, then checks for a pending role request.
            rows = PluginList.Build(catalog, paths, logs.ErrorCount, actionErrors);
            FocusRole();
        }
        catch (Exception exception)
        {
            // On failure the previous rows stay, and the message becomes the page-level error.
            Fail("BuildPluginList", null, exception);
        }
    }

    /// <summary>Opens the version panel under the plugin whose role the shell asked to show, once per request.</summary>
    private void FocusRole()
    {
        var role = overlays.PluginsRole;
        // Nothing to do without a request or when it was already handled.
        if (role is null || role == focusedRole) return;
        var pluginId = PluginList.PluginForRole(catalog, role);
        // focusedRole is not recorded when the role maps to no plugin, so the same request is
        // tried again on later rebuilds as the catalog changes.
        if (pluginId is null) return;
        focusedRole = role;
        if (views.State.OpenVersions != pluginId) views.Update(state => state with { OpenVersions = pluginId });
    }

    private PluginFamilySnapshot? FamilyOf(string pluginId) => catalog.Families.FirstOrDefault(item => item.PluginId == pluginId);

    /// <summary>
    /// Other installed candidates of the same plugin, offered as replacements in the removal
    /// dialog; empty when the family is unknown.
    /// </summary>
    private CandidateKey[] ReplacementCandidates(CandidateKey target) =>
        FamilyOf(target.PluginId) is { } family
            ? family.Candidates.Where(item => item.Installed && item.Candidate != target).Select(item => item.Candidate).ToArray()
            : [];

    private bool IsBusy(string pluginId) => busyPlugins.Contains(pluginId) || catalog.IsClosing || FamilyOf(pluginId)?.Progress.RequestInProgress is true;

    /// <summary>
    /// Flips one candidate's expanded state in the shared view state: added if absent, removed if
    /// present.
    /// </summary>
    private void ToggleVersion(CandidateKey candidate) =>
        views.Update(state => state with
        {
            ExpandedVersions = state.ExpandedVersions.Contains(candidate) ? state.ExpandedVersions.Remove(candidate) : state.ExpandedVersions.Add(candidate),
        });

    private Task TurnAsync(PluginRowModel row)
    {
        if (row.IsCore) return Task.CompletedTask;
        // An enabled plugin is disabled; otherwise the manager enables it with the selection
        // PluginTurnOn picks from its family.
        if (row.Enabled) return RunAsync(row.PluginId, "Disable", () => manager.DisableAsync(row.PluginId));
        return RunAsync(row.PluginId, "Enable", async () =>
        {
            if (FamilyOf(row.PluginId) is { } family && PluginTurnOn.SelectionFor(family) is { } selection)
                await manager.EnableAsync(row.PluginId, selection);
            else throw new InvalidOperationException(row.Name + " has no installed version to turn on.");
        });
    }

    private Task DeactivateAsync(PluginRowModel row, PluginVersionModel version)
    {
        // Only an active, unlocked version of a non-core plugin can be deactivated, and doing so
        // disables the whole plugin.
        if (row.IsCore || !version.Active || version.ActiveLocked) return Task.CompletedTask;
        return RunAsync(row.PluginId, "Disable", () => manager.DisableAsync(row.PluginId));
    }

    private Task FallbackAsync(PluginRowModel row, PluginVersionModel version, bool value) =>
        !version.FallbackLocked ? RunAsync(row.PluginId, "SetFallback", () => manager.SetFallbackCandidateAsync(version.Candidate, value)) : Task.CompletedTask;

    private Task ActivateAsync(PluginRowModel row, PluginVersionModel version)
    {
        // An active or locked version cannot be activated again.
        if (version.Active || version.ActiveLocked) return Task.CompletedTask;
        if (!row.IsCore)
            return RunAsync(row.PluginId, "Activate", async () =>
            {
                // Non-core plugins are enabled with a selection that picks this candidate; if the
                // family is gone, the action does nothing.
                if (FamilyOf(row.PluginId) is { } family) await manager.EnableAsync(row.PluginId, PluginTurnOn.SelectionFor(family, version.Candidate));
            });
        return RunAsync(row.PluginId, "SelectCoreRole", async () =>
        {
            // Core versions are activated per role they fill. The catalog is read again for each
            // role, and a role is switched only if it exists and another candidate is selected.
            foreach (var roleId in version.Roles)
            {
                var current = (await manager.ReadCatalogAsync()).CoreRoles.FirstOrDefault(role => role.RoleId == roleId);
                if (current is not null && current.Selected != version.Candidate) await manager.SelectCoreRoleAsync(roleId, version.Candidate);
            }
        });
    }

    private Task RetryAsync(PluginRowModel row, PluginVersionModel version) => RunAsync(row.PluginId, "Retry", () => manager.RetryAsync(version.Candidate));

    /// <summary>Gives a blocked candidate back, so it may be tried again.</summary>
    private Task ReleaseAsync(PluginRowModel row, PluginVersionModel version)
    {
        // Only versions marked as releasable are handed back; others are ignored.
        if (!version.CanRelease) return Task.CompletedTask;
        return RunAsync(row.PluginId, "Release", () => manager.ReleaseBlockedCandidateAsync(version.Candidate));
    }

    private void RequestRemoval(PluginRowModel row, PluginVersionModel version)
    {
        // Versions offering no removal kind cannot be removed.
        if (version.Removal == PluginVersionRemoval.None) return;
        // The request only writes view state; Render sees the new PendingRemoval and opens the
        // dialog. The bundled default is offered only for non-core plugins whose family has one.
        views.Update(state => state with
        {
            PendingRemoval = version.Candidate,
            RemovalReplacement = null,
            RemovalUsesBundledDefault = !row.IsCore && FamilyOf(row.PluginId)?.BundledDefault is not null,
        });
    }

    private async Task ClearLoadLogAsync()
    {
        // Clears the old page error and marks the page busy before the call; a failure becomes the
        // new page-level error.
        rescanBusy = true; globalError = null; Refresh();
        try { await manager.ClearLoadLogAsync(); }
        catch (Exception exception) { Fail("ClearLoadLog", null, exception); }
        finally { rescanBusy = false; Refresh(); }
    }

    private async Task ImportAsync()
    {
        // The previous import result and page error are cleared first, so the messages show only
        // this attempt.
        globalError = null; importResult = null; rescanBusy = true; Refresh();
        try
        {
            var archive = await picker.PickPluginArchiveAsync();
            // A cancelled pick returns null and leaves importResult empty.
            if (archive is not null)
            {
                // Running candidates are collected before the import, so the reload check compares
                // against the state the import may replace.
                var running = catalog.Families.Select(family => family.ActiveGeneration?.Candidate).Concat(catalog.CoreRoles.Select(role => role.Running?.Candidate)).OfType<CandidateKey>().ToHashSet();
                importResult = await manager.ImportAsync(new PluginImportRequest(archive));
                // Reloaded is true only when the imported candidate was running before.
                importReloaded = importResult.Candidate is { } imported && running.Contains(imported);
            }
        }
        catch (Exception exception) { Fail("Import", null, exception); }
        finally { rescanBusy = false; Refresh(); }
    }

    private async Task RunAsync(string pluginId, string operation, Func<Task> action)
    {
        // Marks the plugin busy and drops its old error, then refreshes so the row shows it before
        // the action starts.
        busyPlugins.Add(pluginId); actionErrors.Remove(pluginId); Refresh();
        try { await action(); }
        catch (Exception exception) { Fail(operation, pluginId, exception); }
        finally { busyPlugins.Remove(pluginId); Refresh(); }
    }

    private void Fail(string operation, string? pluginId, Exception error)
    {
        // The log entry uses "(page)" in place of a missing plugin id.
        Logger.ForContext("PluginId", pluginId, false).ForContext("Operation", operation, false).Error(error, "Plugins page {Operation} failed for {PluginId}", operation, pluginId ?? "(page)");
        // Failures without a plugin id replace the page-level message; others replace that
        // plugin's row error.
        if (pluginId is null) globalError = error.Message; else actionErrors[pluginId] = error.Message;
    }

    /// <summary>The data-removal prompt, given only when the target is the plugin's one installed version.</summary>
    private static string? RemovalPrompt(PluginFamilySnapshot? family, CandidateKey target)
    {
        var installed = family?.Candidates.Where(item => item.Installed).ToArray();
        // Example: with two installed versions there is no prompt; with one, and it is the target,
        // its data-removal prompt is used.
        return installed is { Length: 1 } && installed[0].Candidate == target ? installed[0].DataRemovalPrompt : null;
    }

    /// <summary>
    /// True only when the family lists the candidate as not installed; an unknown plugin or
    /// candidate gives false.
    /// </summary>
    private bool IsMissing(CandidateKey target) => FamilyOf(target.PluginId)?.Candidates.FirstOrDefault(item => item.Candidate == target) is { Installed: false };

    private async Task AskRemovalAsync(CandidateKey target)
    {
        var family = FamilyOf(target.PluginId);
        // The dialog learns whether the target is missing, running, or selected, plus the bundled
        // default, replacements and any data prompt.
        var decision = await PluginRemovalDialog.AskAsync(layer, views, target, IsMissing(target),
            family?.ActiveGeneration?.Candidate == target, family?.SelectedCandidate == target, family?.BundledDefault,
            ReplacementCandidates(target), RemovalPrompt(family, target));
        // Cleared after the dialog returns, so a later request for the same candidate opens it
        // again.
        removing = null;
        await RemovalClosedAsync(decision);
    }

    private async Task RemovalClosedAsync(PluginRemovalDecision decision)
    {
        // The target comes from the view state, not the dialog, and is cleared together with the
        // replacement choices before anything runs.
        var target = views.State.PendingRemoval;
        views.Update(state => state with { PendingRemoval = null, RemovalReplacement = null, RemovalUsesBundledDefault = false });
        // A cancelled dialog, or a pending removal already cleared elsewhere, does nothing.
        if (!decision.Confirmed || target is null) return;
        // A missing candidate is forgotten instead of removed.
        if (decision.Forget) { await RunAsync(target.PluginId, "ForgetMissingCandidate", () => manager.ForgetMissingCandidateAsync(target)); return; }
        // The replacement kind is "bundled" when the bundled default was chosen, "candidate" when
        // a replacement was picked, and null otherwise.
        await RunAsync(target.PluginId, "RemoveSource", () => PluginHostAdministration.RemovePluginSourceAsync(manager, new PluginRemoval(target,
            decision.UseBundledDefault ? "bundled" : decision.Replacement is not null ? "candidate" : null, decision.Replacement, decision.DeleteData)));
    }

    /// <summary>Everything the page renders, as one comparable value.</summary>
    public sealed record Shown(bool ImportEnabled, string Counts, ShownList<PageMessage> Messages, ShownList<RowShown> Rows, string? OpenLog, string? OpenVersions, VersionsShown? Versions, CandidateKey? PendingRemoval)
    {
    }
    /// <summary>
    /// A message with ClearLoadLog set is a placeholder for the Clear load log button; its text and
    /// kind are not shown.
    /// </summary>
    public sealed record PageMessage(string Text, string? Kind, bool ClearLoadLog = false)
    {
    }
    /// <summary>
    /// Busy and HasSettings are computed per read, so a change in either updates the row through
    /// the keyed views.
    /// </summary>
    public sealed record RowShown(PluginRowModel Model, bool Busy, bool HasSettings)
    {
    }
    /// <summary>The open version panel plus which of its rows the operator asked to expand.</summary>
    public sealed record VersionsShown(PluginRowModel Row, ShownList<CandidateKey> Expanded, bool Busy)
    {
    }

    /// <summary>One plugin row's surface, kept while its row slot survives.</summary>
    private sealed class RowView(RowShown shown)
    {
        /// <summary>
        /// Null until Build runs; Show before then only stores the latest value.
        /// </summary>
        private PluginRow? row;
        /// <summary>
        /// Builds the row control from the latest stored value, so a build after several updates
        /// shows the newest one.
        /// </summary>
        public PluginRow Build(PluginRowActions actions) { row = new PluginRow(actions); row.Show(shown.Model, shown.Busy, shown.HasSettings); return row; }
        /// <summary>
        /// Stores the new value so a later Build uses it, and updates the existing control if there
        /// is one.
        /// </summary>
        public void Show(RowShown current) { shown = current; row?.Show(current.Model, current.Busy, current.HasSettings); }
    }
}
