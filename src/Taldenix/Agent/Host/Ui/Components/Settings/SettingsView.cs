/*
 * Builds a full-window settings modal with a search box and section list on the left and the
 * selected section's page on the right. ReadAsync gathers the account, the plugin publication and
 * the prepared settings, then lays out the sections and rebuilds the search index. Render copies
 * that snapshot into fields and calls Draw, which also runs on every search keystroke. Draw picks
 * the current section, re-syncs the sidebar, drops cached pages that no longer match, and then
 * shows either search results or the section's page. It skips all page work when the computed
 * display key equals the last one shown, and Select forces a redraw by clearing that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaControl = Avalonia.Controls.Control;
using AvaloniaControls = Avalonia.Controls;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Theming;
using Taldenix.Agent.Host.Ui.Components.Settings.Security;
using Taldenix.Agent.Host.Ui.Shell;
using Avalonia.Automation;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

public sealed class SettingsView : Watching<SettingsView.Shown>, IModal
{
    /// <summary>
    /// Used when the selected tab matches no section; being current also triggers the theme refresh
    /// in Draw.
    /// </summary>
    const string DefaultSection = "appearance";
    readonly ShellContext shell;
    readonly Func<Task> close;
    readonly AvaloniaControls.Border view;

    // Input pane.
    readonly AvaloniaControls.TextBox search = new() { PlaceholderText = "Search settings" };
    readonly AvaloniaControls.StackPanel sidebar = new() { Spacing = 2 };
    /// <summary>
    /// Keyed by the header flag plus id, so a group header and a section row with the same id stay
    /// separate entries.
    /// </summary>
    readonly KeyedViews<(bool Group, string Id), NavEntry, AvaloniaControl> navigation;

    // Content pane.
    readonly AvaloniaControls.TextBlock title = new();
    readonly AvaloniaControls.TextBlock subtitle = Forms.Text(string.Empty, "settings-subtitle");
    readonly AvaloniaControls.ScrollViewer scroll = new() { HorizontalScrollBarVisibility = AvaloniaControls.Primitives.ScrollBarVisibility.Disabled };
    readonly AvaloniaControls.Panel pages = new();
    /// <summary>
    /// Section pages cached by ContentKey with ordinal comparison; all stay in the pages panel and
    /// only one is visible at a time.
    /// </summary>
    readonly Dictionary<string, AvaloniaControl> built = new(StringComparer.Ordinal);
    /// <summary>
    /// The single search-results page, which is replaced on every query and never stored in built.
    /// </summary>
    AvaloniaControl results;
    AvaloniaControl shownPage;
    bool administrator;
    ShownList<SettingsSection> sections = ShownList<SettingsSection>.Empty;
    SettingsSearch index = new([]);
    PluginPublication publication = PluginPublication.Empty;
    ShownList<PreparedSettings> prepared = ShownList<PreparedSettings>.Empty;
    /// <summary>
    /// Key of what is displayed: "search:" plus the query, "none", or a section's ContentKey; null
    /// forces the next Draw to re-show.
    /// </summary>
    string shownKey;
    /// <summary>
    /// Anchor to scroll to once the next section page has been shown; it is consumed by
    /// ShowSection.
    /// </summary>
    string pendingAnchor;
    /// <summary>
    /// Generation id of the theme provider last refreshed, so each generation is refreshed at most
    /// once.
    /// </summary>
    Guid? refreshedThemesGeneration;
    /// <summary>
    /// Token saved at initialization and reused for theme refreshes started later from Draw.
    /// </summary>
    CancellationToken opening;

    SettingsView(ShellContext shell, Func<Task> close)
    {
        this.shell = shell;
        this.close = close;
        AutomationProperties.SetName(search, "Search settings");
        search.Classes.Add("settings-search");
        // Redraws on every keystroke; Draw's key check avoids rebuilding results when the trimmed
        // query is unchanged.
        search.TextChanged += (_, _) => Draw();
        navigation = new(
            static entry => (entry.Group, entry.Id),
            CreateNav,
            ShowNav);

        // Done calls the same close callback as RequestDismiss.
        var done = Forms.Button("Done", "primary", () => close(), ButtonSize.Compact, pressed: true);
        done.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        title.Classes.Add("settings-title");
        var header = new AvaloniaControls.DockPanel();
        header.Classes.Add("settings-header");
        AvaloniaControls.DockPanel.SetDock(done, Avalonia.Controls.Dock.Right);
        header.Children.Add(done);
        header.Children.Add(Forms.Stack(2, title, subtitle));
        var content = new AvaloniaControls.DockPanel();
        content.Classes.Add("settings-main");
        AvaloniaControls.DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        content.Children.Add(header);
        scroll.Classes.Add("settings-content");
        scroll.Content = pages;
        content.Children.Add(scroll);

        // Column 0 (Auto) holds the search box above the nav rows in their own scroller; column 1
        // (star) holds the header and the page scroller.
        var inputScroll = new AvaloniaControls.ScrollViewer { Content = Forms.Stack(12, search, sidebar), HorizontalScrollBarVisibility = AvaloniaControls.Primitives.ScrollBarVisibility.Disabled };
        inputScroll.Classes.Add("settings-sidebar");
        var split = new AvaloniaControls.Grid { ColumnDefinitions = new("Auto,*") };
        AvaloniaControls.Grid.SetColumn(content, 1);
        split.Children.Add(inputScroll);
        split.Children.Add(content);
        Content = split;
        // View returns this focusable border rather than the control itself.
        view = new AvaloniaControls.Border { Child = new UiRegion("Settings", () => this), Focusable = true };
        view.Classes.Add("settings-view");
    }

    public static SettingsView Open(ShellContext shell, Func<Task> close)
    {
        var view = new SettingsView(shell, close);
        AppearanceSection.SetName(view.View, "settings");
        return view;
    }

    public AvaloniaControl View => view;
    public bool FillsWindow => true;
    public void RequestDismiss() => close();

    /// <summary>
    /// Only stores the token; all data loading happens in ReadAsync.
    /// </summary>
    protected override Task InitializeAsync(CancellationToken cancellationToken)
    {
        opening = cancellationToken;
        return Task.CompletedTask;
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(shell.Overlays.SubscribeChangesAsync), new(shell.Publication.SubscribeChangesAsync)];

    /// <summary>
    /// The account is read first because the administrator flag shapes the layout; the publication
    /// and prepared settings must both be ready before BuildAsync.
    /// </summary>
    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var account = await shell.Get<Taldenix.Agent.Host.Core.OAuth.BrokerAccount>().GetViewAsync(cancellationToken);
        var administrator = IsAdministrator(account);
        var publication = await shell.Publication.GetSnapshotAsync(cancellationToken);
        var prepared = await shell.Get<ISettingsProvider>().ReadSectionsAsync(cancellationToken);
        // The last argument is true when the shell reports no app menu.
        var sections = await SettingsLayout.BuildAsync(publication, prepared, shell.Get<DeclaredSecrets>(), administrator, !shell.Get<IAppMenuPresence>().HasAppMenu, cancellationToken);
        // Written straight to the field, unlike the other values, which reach the view only
        // through Shown and Render.
        index = await SettingsSearch.ReadAsync(shell, publication, sections, cancellationToken);
        return new Shown(administrator, publication, new ShownList<SettingsSection>(sections), new ShownList<PreparedSettings>(prepared), shell.Overlays.SettingsTab);
    }

    protected override void Render(Shown previous, Shown current)
    {
        // The previous snapshot is ignored; the whole state is replaced and redrawn.
        administrator = current.Administrator;
        publication = current.Publication;
        sections = current.Sections;
        prepared = current.Prepared;
        Draw();
    }

    void Draw()
    {
        var current = Current();
        if (current?.Id == DefaultSection)
            RefreshThemes();
        RenderSidebar(current);
        // Runs before the key check, so pages for vanished or changed sections are discarded even
        // when the display itself stays the same.
        DropStalePages();

        string query = search.Text?.Trim() ?? string.Empty;
        // Example: " dark " trims to the key "search:dark"; with no query, a non-plugin section
        // "security" with child "security/auth-server" gives "security|security/auth-server|", the
        // trailing part being empty because Plugin returns null.
        string key = query.Length > 0 ? "search:" + query : current == null ? "none" : ContentKey(current);
        // An equal key means the right page is already visible, so nothing is rebuilt and the
        // scroll position is kept.
        if (key == shownKey)
            return;
        shownKey = key;

        if (query.Length > 0)
        {
            ShowResults(query);
            return;
        }

        // With no sections and no query the key is "none" and the pane is left as it was.
        if (current != null)
            ShowSection(current, key);
    }

    /// <summary>
    /// Drops built pages whose content key no longer matches any current section.
    /// </summary>
    void DropStalePages()
    {
        var live = new HashSet<string>();
        foreach (string key in sections.Select(ContentKey))
            live.Add(key);
        // Copied to an array because built is modified inside the loop; the results page is never
        // in built, so it is not touched here.
        foreach (string stale in built.Keys.Where(key => !live.Contains(key)).ToArray())
        {
            pages.Children.Remove(built[stale]);
            built.Remove(stale);
        }
    }

    SettingsSection Current()
    {
        // Fallback order: the selected tab, then appearance, then the first section; null only
        // when there are no sections.
        string selected = shell.Overlays.SettingsTab;
        var section = sections.FirstOrDefault(section => section.Id == selected) ?? sections.FirstOrDefault(section => section.Id == DefaultSection);
        if (section == null)
        {
            if (sections.Count == 0)
                return null;
            section = sections[0];
        }
        return section;
    }

    /// <summary>
    /// Changes when the section's children or its plugin generation change, so the new page is
    /// cached under a new key and DropStalePages removes the old one.
    /// </summary>
    string ContentKey(SettingsSection section) =>
        string.Join("|", section.Id, string.Join(",", Children(section).Select(child => child.Id)), Plugin(section)?.GenerationId);

    IEnumerable<SettingsSection> Children(SettingsSection section) => sections.Where(child => child.Parent == section.Id);

    void RenderSidebar(SettingsSection current)
    {
        // Only top-level sections get rows, so a child section highlights its parent's row.
        string group = current?.Parent ?? current?.Id;
        bool searching = !string.IsNullOrWhiteSpace(search.Text);
        var entries = new List<NavEntry>();
        foreach (SettingsGroup kind in new[] { SettingsGroup.Taldenix, SettingsGroup.Plugins })
        {
            // A group header is added only when that group has at least one top-level section.
            var tops = sections.Where(section => section.Group == kind && section.Parent == null).ToArray();
            if (tops.Length == 0)
                continue;
            entries.Add(new NavEntry(Group: true, kind.ToString(), SettingsLayout.GroupLabel(kind)));
            entries.AddRange(tops.Select(section => new NavEntry(Group: false, section.Id, section.Label)));
        }
        navigation.Apply(sidebar.Children, entries);
        // Rows are reused across sections, so the selection state is re-synced each time.
        foreach (var entry in entries.Where(entry => !entry.Group))
            if (navigation.Find((false, entry.Id)) is AvaloniaControls.Primitives.ToggleButton row)
                row.IsChecked = !searching && entry.Id == group;
    }

    AvaloniaControl CreateNav(NavEntry entry)
    {
        if (entry.Group)
            return Forms.Text(entry.Label, "settings-nav-group");
        var row = new AvaloniaControls.Primitives.ToggleButton
        {
            Content = new AvaloniaControls.TextBlock { Text = entry.Label, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        row.Classes.Add("settings-nav");
        string id = entry.Id;
        // Rows select with no anchor; anchors come only from search results.
        row.Click += (_, _) => Select(id, null);
        return row;
    }

    /// <summary>
    /// Keys never change for a reused control, so only its label text needs updating.
    /// </summary>
    static void ShowNav(AvaloniaControl control, NavEntry entry)
    {
        if (control is AvaloniaControls.TextBlock group)
            group.Text = entry.Label;
        else if (control is AvaloniaControls.Primitives.ToggleButton row && row.Content is AvaloniaControls.TextBlock label)
            label.Text = entry.Label;
    }

    void Select(string sectionId, string anchor)
    {
        // “About OS-One” builds the application from the installed plugins, so it opens
        // as its own window over the same scrim rather than as another settings page.
        if (sectionId == "about")
        {
            RenderSidebar(Current());
            // The returned task is not awaited, so Select returns at once.
            Taldenix.Agent.Host.Ui.Components.Shell.AboutDialog.ShowAsync(shell.Get<ModalLayer>(), shell);
            return;
        }
        pendingAnchor = anchor;
        // Clearing the key makes Draw re-show the page even when the same section is chosen again,
        // so a new anchor is honoured and scrolling resets.
        shownKey = null;
        shell.Overlays.SelectSettingsTab(sectionId);
        // If the box held a query, this fires TextChanged and that Draw shows the section; the
        // explicit Draw then matches the key and returns.
        search.Text = string.Empty;
        Draw();
    }

    void ShowSection(SettingsSection section, string key)
    {
        title.Text = section.Label;
        subtitle.Text = section.Id == "models" ? "Credentials stay in this computer's keychain." : string.Empty;
        subtitle.IsVisible = subtitle.Text.Length > 0;

        if (!built.TryGetValue(key, out var page))
        {
            // Built on first show and reused afterwards until its key goes stale.
            page = new TextSelectionScope { Child = BuildSection(section) };
            built[key] = page;
            pages.Children.Add(page);
        }
        Show(page);

        if (pendingAnchor is { } anchor)
        {
            pendingAnchor = null;
            // Posted at Background priority so the newly visible page is laid out before it is
            // scrolled.
            Dispatcher.UIThread.Post(() => BringIntoView(anchor), DispatcherPriority.Background);
        }
    }

    void Show(AvaloniaControl page)
    {
        shownPage = page;
        foreach (var child in pages.Children)
            child.IsVisible = ReferenceEquals(child, page);
        // Every page switch starts at the top.
        scroll.Offset = default;
    }

    AvaloniaControls.StackPanel BuildSection(SettingsSection section)
    {
        // Each control's refresh runs independently; a Page that throws is reported
        // beside that control and cannot blank the entire settings window.
        var content = Forms.Stack(24, new UiRegion("Settings " + section.Id, () => Page(section)));
        var children = Children(section).ToArray();
        if (children.Length != 0)
        {
            var links = Forms.Stack(4);
            links.Classes.Add("settings-links");
            foreach (var child in children)
            {
                var row = Forms.Button(child.Label + "  ›", "outline", () => Select(child.Id, null), size: ButtonSize.Small, pressed: true);
                row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                // Named with CoreLayout.Anchor of the label, which BringIntoView matches against
                // control names.
                row.Name = CoreLayout.Anchor(child.Label);
                row.Classes.Add("settings-link");
                links.Children.Add(row);
            }
            content.Children.Add(links);
        }
        return content;
    }

    void BringIntoView(string anchor)
    {
        if (shownPage is not { } page)
            return;
        // Takes the first visible logical descendant with that name; if none matches, nothing
        // scrolls.
        var control = Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(page).OfType<AvaloniaControl>()
            .FirstOrDefault(control => control.Name == anchor && control.IsVisible);
        if (control != null)
            AvaloniaControls.ControlExtensions.BringIntoView(control);
    }

    AvaloniaControl Page(SettingsSection section)
    {
        // Prepared settings of the core agent plugin; without them the agent, storage, advanced
        // and apple-helper sections fall through to the plugin or fallback arms.
        var agent = prepared.FirstOrDefault(item => item.Definition.PluginId == "agent-ds.core");
        return section.Id switch
        {
            DefaultSection => new CompositionTarget { TargetName = "settings-appearance" },
            "models" => new CompositionTarget { TargetName = "settings-providers" },
            "security" => new SecuritySection(shell),
            "security/auth-server" => new AuthServerPage(shell),
            "plugins" => Forms.Stack(16, new CompositionTarget { TargetName = "settings-plugins-installed" }, new Components.Settings.Plugins.FileOpenerChoice(shell) { Name = CoreLayout.Anchor("Open file links with") }),
            "advanced/tool-sources" => new CompositionTarget { TargetName = "settings-plugins-tool-sources" },
            "advanced/usage" => new UsagePage(shell),
            "advanced/topics" => new CompositionTarget { TargetName = "settings-plugins-topics" },
            _ when agent != null && section.Id == "agent" => new AgentSection(shell, agent),
            _ when agent != null && section.Id == "storage" => new StorageSection(shell, agent),
            _ when agent != null && section.Id == "advanced" => new AdvancedSection(shell, agent),
            _ when agent != null && section.Id == "advanced/apple-helper" => new AppleHelperSection(shell, agent),
            _ when Plugin(section) is { } generation && prepared.FirstOrDefault(item => item.Definition.PluginId == generation.Candidate.PluginId) is { } value =>
                new PluginSection(shell, value, generation, generation.SettingsPages.FirstOrDefault(page => page.TabValue == section.Id)),
            _ => Forms.Text("These settings are not available right now.", "settings-empty"),
        };
    }

    /// <summary>
    /// Only Plugins-group sections resolve; for example "plugin:foo" matches the generation whose
    /// plugin id is "foo", and other ids match any generation with a settings page of that tab
    /// value.
    /// </summary>
    PublishedPluginGeneration Plugin(SettingsSection section) =>
        section.Group != SettingsGroup.Plugins ? null :
        publication.Generations.Values.FirstOrDefault(generation => section.Id == "plugin:" + generation.Candidate.PluginId || generation.SettingsPages.Any(page => page.TabValue == section.Id));

    void ShowResults(string query)
    {
        var matches = index.Find(query);
        title.Text = "Search results";
        // Example: zero matches quote the query, one gives "1 setting", five give "5 settings".
        subtitle.Text = matches.Count == 0
            ? "Nothing matches “" + query + "”."
            : matches.Count == 1 ? "1 setting" : matches.Count + " settings";
        subtitle.IsVisible = true;
        var content = Forms.Stack(16);
        content.Classes.Add("settings-results");
        // Results are grouped per section, headed by the section label, or by the raw id when that
        // section is no longer in the layout.
        foreach (var group in matches.GroupBy(entry => entry.SectionId))
        {
            var wanted = sections.FirstOrDefault(item => item.Id == group.Key);
            var rows = Forms.Stack(2, Forms.Heading(wanted?.Label ?? group.Key, 3));
            foreach (var entry in group)
            {
                var line = Forms.Stack(0, Forms.Text(entry.Label, "setting-name"));
                if (entry.Help.Length > 0)
                    line.Children.Add(Forms.Text(entry.Help, "setting-help"));
                var result = new AvaloniaControls.Button
                {
                    Content = line,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                };
                result.Classes.Add("ghost");
                result.Classes.Add("settings-result");
                var chosen = entry;
                // Choosing a result opens its section, clears the search and scrolls to the
                // entry's anchor.
                result.Click += (_, _) => Select(chosen.SectionId, chosen.Anchor);
                rows.Children.Add(result);
            }
            content.Children.Add(rows);
        }

        // The previous results page is removed so the panel holds at most one.
        if (results != null)
            pages.Children.Remove(results);
        results = content;
        pages.Children.Add(content);
        Show(content);
    }

    /// <summary>
    /// Refreshes the theme catalog once for each published theme provider generation
    /// when Appearance is shown; without a theme provider nothing is refreshed.
    /// </summary>
    void RefreshThemes()
    {
        // Nothing happens without a "core.themes" provider or when its current generation was
        // already refreshed.
        if (!publication.CoreServiceProviders.TryGetValue("core.themes", out var provider) ||
            refreshedThemesGeneration == provider.GenerationId)
            return;

        // Recorded before the refresh runs so repeated Draws start no duplicate; a failed refresh
        // is not retried for the same generation.
        refreshedThemesGeneration = provider.GenerationId;
        _ = RefreshThemesAsync();
    }

    async Task RefreshThemesAsync()
    {
        try
        {
            // Skips the call when the view's token is already cancelled.
            if (opening.IsCancellationRequested)
                return;

            await shell.Get<IThemeManagement>().RefreshThemesAsync(opening);
        }
        catch (OperationCanceledException) when (opening.IsCancellationRequested)
        {
            // The settings surface closed before the refresh completed.
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            // The task is discarded by its caller, so other failures are reported through UiRegion
            // rather than thrown.
            UiRegion.Report(this, caught);
        }
    }

    /// <summary>
    /// True only for an approved account flagged as administrator; a null view fails the pattern
    /// and gives false.
    /// </summary>
    static bool IsAdministrator(Taldenix.Agent.Host.Core.OAuth.BrokerAccountView view) =>
        view is { Status: Taldenix.Agent.Host.Core.OAuth.BrokerAccountStatus.Approved, Administrator: true };

    /// <summary>
    /// The settings window's finished catalog work — the prepared catalog and its navigation.
    /// </summary>
    public sealed record Shown(
        bool Administrator,
        PluginPublication Publication,
        ShownList<SettingsSection> Sections,
        ShownList<PreparedSettings> Prepared,
        string Tab);

    /// <summary>
    /// Group true marks a header shown as plain text; false marks a selectable section row.
    /// </summary>
    sealed record NavEntry(bool Group, string Id, string Label);
}
