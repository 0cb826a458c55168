/*
 * Renders a remote host's configuration as a scrolling form and sends each edit back as a request.
 * RefreshAsync reads the config, host status and connection list, disposes the previous owner
 * views, then rebuilds the host section and the top-level pages, with their child pages nested as
 * collapsible sections. Each page body collects owner views through Own; they load when their
 * expander opens and are disposed on the next refresh or on detach. Every successful change goes
 * through ChangeAsync, which toasts and then rebuilds everything; failures appear in the shared
 * message line through Show. Open pages and each page's chosen project live in fields, so they
 * survive rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>The configuration surface: the manifest, rendered.</summary>
internal sealed class RemoteConfigureView : UserControl
{
    /// <summary>
    /// Value of the "All projects" choice; it never parses as a Guid, so picking it stores null as
    /// the page's project.
    /// </summary>
    private const string AllProjects = "";
    private readonly StackPanel body = new();
    private readonly TextBlock message = PanelParts.Status(string.Empty);
    private readonly RemoteServices services;
    private readonly IPluginUi ui;
    /// <summary>
    /// Every owner view created through Own, across all pages; EndOwnersAsync disposes them and
    /// ShowGroups removes the ones it replaces.
    /// </summary>
    private readonly List<RemoteOwnerView> owners = [];
    /// <summary>
    /// Page IDs whose expanders are open; kept across rebuilds so a refreshed page opens in the
    /// same state.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// Project chosen on each page's "Applies to" switch; null means all projects. Entries outlive
    /// rebuilds.
    /// </summary>
    private readonly Dictionary<string, Guid?> pageProjects = new(StringComparer.Ordinal);
    /// <summary>
    /// One update view for the life of this control; Host moves it into each new host section
    /// rather than creating another.
    /// </summary>
    private readonly RemoteHostUpdateView update;

    /// <summary>Creates the view.</summary>
    public RemoteConfigureView(RemoteServices services, IPluginUi ui)
    {
        this.services = services;
        this.ui = ui;
        update = new RemoteHostUpdateView(services);
        message.IsVisible = false;
        Content = new ScrollViewer
        {
            Content = Forms.Stack(0.0, children: [message, body]),
        };
        // Shown, it reads everything once and takes the host-update progress the control is handed.
        AttachedToVisualTree += (_, _) => { Control.HostProgressed += Progressed; _ = RefreshAsync(); };
        // Unsubscribes and disposes the owners without awaiting, so the detach handler returns at
        // once.
        DetachedFromVisualTree += (_, _) => { Control.HostProgressed -= Progressed; _ = EndOwnersAsync(); };
    }

    /// <summary>
    /// Posts to the UI thread so ShowProgress only touches controls there.
    /// </summary>
    private void Progressed(RemoteHostProgress progress) => Dispatcher.UIThread.Post(() => ShowProgress(progress));

    private RemoteControl Control => services.Control;

    /// <summary>Carries one host-update report to its view.</summary>
    internal void ShowProgress(RemoteHostProgress progress)
    {
        // A report that Append marks true makes the whole view read again; any other report
        // changes only the update view.
        if (update.Append(progress))
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>Reads everything and shows it, replacing what was there.</summary>
    internal async Task RefreshAsync()
    {
        // The three reads run one after another and each turns a failure into null, so a failed
        // read still lets the next ones run. ConfigureAwait(true) keeps the rebuild on the UI
        // thread.
        var config = await TryAsync(() =>
            Control.RequestAsync<RemoteConfig>("config.read", RemoteEmpty.Value, "config")).ConfigureAwait(true);
        var status = await TryAsync(() =>
            Control.RequestAsync<RemoteHostStatus>("host.status", RemoteEmpty.Value, "host.status")).ConfigureAwait(true);
        var connections = await TryAsync(() =>
            Control.RequestAsync<RemoteConnectionList>("connection.list", RemoteEmpty.Value, "connection.list")).ConfigureAwait(true);
        // The old owners are disposed and the body is cleared only after all reads finish, so the
        // previous form stays up while the host answers.
        await EndOwnersAsync().ConfigureAwait(true);
        body.Children.Clear();
        if (status is not null)
        {
            // Without a config the project list is empty, but the host section still shows.
            body.Children.Add(Host(status, config?.Projects ?? []));
        }

        if (config is null)
        {
            return;
        }

        // A config with no pages gets only this prompt below the host section.
        if (config.Pages is null)
        {
            body.Children.Add(PanelParts.Status("Update that Harness to configure it from here."));
            return;
        }

        // A heading is added whenever the category differs from the previous top-level page;
        // categories A, A, B, A give three headings, so grouping relies on the host's page order.
        string? category = null;
        foreach (var page in config.Pages.Where(page => page.ParentId is null))
        {
            if (page.Category != category)
            {
                category = page.Category;
                body.Children.Add(RemoteLayout.Section(category));
            }

            // Each page and child keeps its own owner list, so opening one expander shows only its
            // own views.
            var pageOwners = new List<RemoteOwnerView>();
            StackPanel content = PageBody(page, config, connections, pageOwners);
            // Only pages whose parent is this top-level page are nested; deeper pages are never
            // rendered.
            foreach (var child in config.Pages.Where(child => child.ParentId == page.PageId))
            {
                var childOwners = new List<RemoteOwnerView>();
                content.Children.Add(Page(child, PageBody(child, config, connections, childOwners), childOwners));
            }

            body.Children.Add(Page(page, content, pageOwners));
        }
    }

    /// <summary>
    /// Wraps a page body in an expander whose initial state comes from expanded. Opening it records
    /// the page and calls ShowAsync on its owners, and closing it forgets the page.
    /// </summary>
    private Expander Page(RemoteSettingsPage page, Control content, IReadOnlyList<RemoteOwnerView> pageOwners)
    {
        // Indents the content under the expander heading.
        content.Margin = new Thickness(14, 0, 0, 0);
        var shown = PanelParts.CollapsibleSection(page.Name, content, expanded.Contains(page.PageId), false, out _);
        shown.PropertyChanged += (_, change) =>
        {
            if (change.Property != Expander.IsExpandedProperty)
            {
                return;
            }

            if (shown.IsExpanded)
            {
                expanded.Add(page.PageId);
                foreach (var owner in pageOwners)
                {
                    owner.ShowAsync();
                }
            }
            else
            {
                expanded.Remove(page.PageId);
            }
        };
        // An expander that starts open raises no change, so its owners are shown here.
        if (shown.IsExpanded)
        {
            foreach (var owner in pageOwners)
            {
                owner.ShowAsync();
            }
        }

        return shown;
    }

    /// <summary>
    /// Builds one page's body in a fixed order: plugin toggles, connections, the kind editor, the
    /// accounts view, the project switch, then the setting groups. Owner views it creates go into
    /// pageOwners.
    /// </summary>
    private StackPanel PageBody(RemoteSettingsPage page, RemoteConfig config, RemoteConnectionList? connections,
        List<RemoteOwnerView> pageOwners)
    {
        StackPanel stack = Forms.Stack(0);
        // Editors a setting gave the page stay there; the rest stay here.
        HashSet<string> editors = new(StringComparer.Ordinal);
        if (page.ListsPlugins)
        {
            // A plugin counts as published when any group on any page names it as owner; only an
            // unpublished, disabled plugin gets the "turn it on" hint.
            HashSet<string> owned = config.Pages.SelectMany(each => each.Groups).Select(group => group.OwnerId).ToHashSet();
            foreach (var plugin in config.Plugins)
            {
                stack.Children.Add(Plugin(plugin, owned.Contains(plugin.PluginId)));
            }

            stack.Children.Add(RemoteLayout.Section("Versions and core roles"));
            stack.Children.Add(Own(new RemotePluginsView(services, ui), pageOwners));
        }

        if (page.ListsConnections && connections is not null)
        {
            stack.Children.Add(Connections(connections));
        }

        RemoteOwnerView? editor = page.Kind is { } kind ? KindView(kind, config) : null;
        if (editor is not null)
        {
            stack.Children.Add(Own(editor, pageOwners));
            // Records the page-kind editor under the key a setting's Editor uses, so Setting
            // leaves out a setting that would open the same editor again: "tool-sources" becomes
            // "toolSources". Other kinds are stored unchanged.
            _ = editors.Add(page.Kind switch
            {
                "tool-sources" => "toolSources",
                "mcp-servers" => "mcp",
                _ => page.Kind,
            });
        }

        // A page ID of "plugin:x" gets an accounts view for "x".
        var account = page.PageId.StartsWith("plugin:", StringComparison.Ordinal);
        if (account)
        {
            stack.Children.Add(Own(
                new RemoteAccountsView(services, ui, page.PageId["plugin:".Length..], config.Projects),
                pageOwners));
        }

        // All settings on the page, flattened so their scopes can be checked together.
        RemoteSetting[] settings = page.Groups.SelectMany(group => group.Settings).ToArray();
        StackPanel groups = Forms.Stack(0);
        List<RemoteOwnerView> groupOwners = [];
        // A page with project-scoped settings gets a project switch.
        if (settings.Any(setting => setting.Scope != "User") && config.Projects.Count > 0)
        {
            // Mixed means some setting is not Project-scoped. Scopes Project and Project preselect
            // the first project the first time the page is built; scopes User and Project offer
            // "All projects" and start with no project.
            var mixed = settings.Any(setting => setting.Scope != "Project");
            if (!mixed && !pageProjects.ContainsKey(page.PageId))
            {
                pageProjects[page.PageId] = config.Projects[0].ProjectId;
            }

            // A missing entry gives null, which selects the "All projects" value.
            var chosen = pageProjects.GetValueOrDefault(page.PageId);
            List<(string value, string label)> choices = mixed
                ? [(AllProjects, "All projects")]
                : [];
            choices.AddRange(config.Projects.Select(project => (project.ProjectId.ToString(), project.Name)));
            stack.Children.Add(RemoteLayout.Field("Applies to", Forms.Select(choices, chosen?.ToString() ?? AllProjects, value =>
            {
                // Picking a project rebuilds only this page's groups, not the whole view, and
                // sends nothing to the host.
                pageProjects[page.PageId] = Guid.TryParse(value, out var id) ? id : null;
                ShowGroups(groups, page, config, pageOwners, groupOwners, editors);
            })));
        }

        stack.Children.Add(groups);
        // First build of the groups, using whatever project is stored for the page.
        ShowGroups(groups, page, config, pageOwners, groupOwners, editors);
        // The placeholder shows only when the page produced no list, editor, accounts view or
        // group.
        if (!page.ListsPlugins && !page.ListsConnections && editor is null && !account &&
            groups.Children.Count == 0)
        {
            stack.Children.Add(PanelParts.Status("This page shows only on that Harness."));
        }

        return stack;
    }

    /// <summary>Builds the page's groups for the shown project's values.</summary>
    private void ShowGroups(StackPanel groups, RemoteSettingsPage page, RemoteConfig config,
        List<RemoteOwnerView> pageOwners, List<RemoteOwnerView> groupOwners, HashSet<string> shownEditors)
    {
        // Disposes the owners from the previous build without awaiting and removes them from both
        // lists, so neither a later expand nor EndOwnersAsync reaches them.
        foreach (var stale in groupOwners)
        {
            pageOwners.Remove(stale);
            owners.Remove(stale);
            _ = stale.DisposeAsync();
        }

        groupOwners.Clear();
        groups.Children.Clear();
        var project = pageProjects.GetValueOrDefault(page.PageId);
        // A copy per build, so editors claimed by settings in an earlier build don't hide those
        // same settings now.
        HashSet<string> shown = new(shownEditors, StringComparer.Ordinal);
        foreach (var group in page.Groups)
        {
            StackPanel section = Forms.Stack(0);
            if (group.Heading is { } heading)
            {
                section.Children.Add(RemoteLayout.Section(heading));
            }

            foreach (var setting in group.Settings)
            {
                var control = Setting(group.OwnerId, setting, project, config, groupOwners, shown);
                if (control is not null)
                {
                    section.Children.Add(control);
                }
            }

            foreach (var secret in group.Secrets)
            {
                section.Children.Add(Secret(group.OwnerId, secret));
            }

            // A section holding only its heading is dropped.
            if (section.Children.Count > (group.Heading is null ? 0 : 1))
            {
                groups.Children.Add(section);
            }
        }

        // New owners join the page list so a later expand shows them; if the page is already open
        // they are shown now.
        pageOwners.AddRange(groupOwners);
        if (expanded.Contains(page.PageId))
        {
            foreach (var owner in groupOwners)
            {
                owner.ShowAsync();
            }
        }
    }

    /// <summary>
    /// Maps a page kind to its own view; an unknown kind gives null and the page has no kind
    /// editor.
    /// </summary>
    private RemoteOwnerView? KindView(string kind, RemoteConfig config) => kind switch
    {
        "usage" => new RemoteUsageView(services, ui),
        "topics" => new RemoteTopicsView(services, ui),
        "about" => new RemoteAboutView(services, ui),
        "auth-server" => new RemoteAuthServerView(services, ui),
        "tool-sources" => new RemoteToolSourcesView(services, ui, config.Projects),
        "mcp-servers" => new RemoteMcpView(services, ui, config.Projects),
        "memory-sources" => new RemoteMemoryView(services, ui),
        _ => null,
    };

    /// <summary>
    /// Registers an owner twice: on its page, so expanding shows it, and globally, so a refresh or
    /// detach disposes it.
    /// </summary>
    private RemoteOwnerView Own(RemoteOwnerView owner, List<RemoteOwnerView> pageOwners)
    {
        pageOwners.Add(owner);
        owners.Add(owner);
        return owner;
    }

    /// <summary>
    /// Snapshots and clears the list before awaiting, so owners added while disposal runs are kept
    /// and the loop never walks a list that changes. Owners are disposed one at a time.
    /// </summary>
    private async Task EndOwnersAsync()
    {
        var all = owners.ToArray();
        owners.Clear();
        foreach (var owner in all)
        {
            await owner.DisposeAsync().ConfigureAwait(true);
        }
    }

    private StackPanel Host(RemoteHostStatus status, IReadOnlyList<RemoteConfigProject> projects)
    {
        // With no destination the host is not labelled headless.
        var headless = Control.Destination?.Headless ?? false;
        StackPanel stack = Forms.Stack(0, children:
        [
            RemoteLayout.Section("Host"),
            NameAndDetail(status.Version + " · build " + status.Build,
                status.OperatingSystem + (headless ? " · headless" : string.Empty)),
        ]);
        // The latest-update row appears only when the status carries an update.
        if (status.Update is { } update)
        {
            stack.Children.Add(NameAndDetail("Latest update", RemoteHostUpdateView.Outcome(update)));
        }

        stack.Children.Add(RemoteLayout.Buttons(
        [
            PanelParts.TextButton("Restart", "secondary", RestartAsync),
            PanelParts.TextButton("Sign out of the account", "secondary", SignOutAsync),
        ]));
        // The view outlives a connection in the splitter, so it leaves its
        // old stack before this one takes it; the shown form stands.
        if (this.update.Parent is Panel previous)
        {
            // Avalonia allows a control only one visual parent, so adding it to the new stack
            // while it sits in the old one would throw.
            previous.Children.Remove(this.update);
        }

        // Hands the update view the current projects and update before it is shown.
        this.update.ShowProjects(projects, status.Update);
        stack.Children.Add(this.update);
        return stack;
    }

    private static DockPanel NameAndDetail(string name, string detail)
    {
        var number = PanelParts.Detail();
        number.Text = detail;
        return PanelParts.FlatRow(Named(name), number);
    }

    /// <summary>
    /// Asks first; the toast shows only when the request returns, and a failure is already shown by
    /// TryAsync. Nothing is refreshed afterwards.
    /// </summary>
    private async Task RestartAsync()
    {
        var confirmed = await ui.ConfirmAsync(new ConfirmationRequest("Restart that Harness",
            "That Harness closes in order and starts again. Its running turns end as they do on Quit.",
            "Restart", false)).ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        var done = await TryAsync(() =>
            Control.RequestAsync<RemoteEmpty>("host.restart", RemoteEmpty.Value, "ok")).ConfigureAwait(true);
        if (done is not null)
        {
            services.Toast("That Harness is restarting.");
        }
    }

    /// <summary>
    /// Handles its own exceptions instead of using TryAsync, so an unavailable host or a timeout
    /// gets a message saying the sign-out may still have happened.
    /// </summary>
    private async Task SignOutAsync()
    {
        var confirmed = await ui.ConfirmAsync(new ConfirmationRequest("Sign that Harness out",
            "That Harness signs out of the Taldenix account and leaves Remote until someone signs it in again there.",
            "Sign out", true)).ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        try
        {
            _ = await Control.RequestAsync<RemoteEmpty>("account.signout", RemoteEmpty.Value, "ok").ConfigureAwait(true);
            services.Toast("That Harness is signing out of the account.");
        }
        catch (Exception exception) when (exception is RemoteUnavailableException or TimeoutException)
        {
            // The host signs out last; a host that goes away mid-call may
            // have done it.
            Show("That Harness went offline; it may have signed out.");
        }
        catch (RemoteErrorException error)
        {
            // The host's error text is shown as given.
            Show(error.Shown);
        }
    }

    /// <summary>
    /// Builds one plugin row. Changing the toggle sends plugin.set, and on success the whole view
    /// is rebuilt from the host's answer.
    /// </summary>
    private DockPanel Plugin(RemoteConfigPlugin plugin, bool published)
    {
        var toggle = new ToggleSwitch { IsChecked = plugin.Enabled, OnContent = plugin.Name, OffContent = plugin.Name };
        toggle.Classes.Add("panel-check");
        // A core plugin is required and never listed as a choice; an enabled
        // Remote is not turned off from here.
        toggle.IsEnabled = !plugin.Core && (!plugin.Enabled || plugin.PluginId != "taldenix.remote");
        // IsChecked is set in the initializer before this handler is attached, so building the row
        // sends nothing.
        toggle.IsCheckedChanged += (_, _) => _ = ChangeAsync("plugin.set",
            new RemotePluginSet(plugin.PluginId, toggle.IsChecked == true), "The change is saved.");
        AutomationProperties.SetName(toggle, plugin.Name);
        StackPanel stack = Forms.Stack(spacing: 2, children: [toggle, RemoteLayout.Detail(plugin.Version)]);
        // Enabled plugins, and plugins whose settings already appear on some page, get no hint.
        if (!plugin.Enabled && !published)
        {
            stack.Children.Add(RemoteLayout.Detail("Turn it on to change its settings."));
        }

        return PanelParts.FlatRow(stack);
    }

    /// <summary>
    /// Returns the control for one setting, or null when its editor is already shown. A setting
    /// with a dedicated editor becomes that view; any other setting gets a value editor for the
    /// chosen project.
    /// </summary>
    private Control? Setting(string owner, RemoteSetting setting, Guid? project, RemoteConfig config,
        List<RemoteOwnerView> groupOwners, HashSet<string> editors)
    {
        // A setting backing a view of its own is its editor, so it is not
        // also a control listing the same value twice. A second setting
        // naming an editor a page already showed is left out, not silently
        // bound to a second intent value.
        RemoteOwnerView? own = setting.Editor switch
        {
            "theme" => new RemoteThemeView(services, ui),
            "typography" => new RemoteTypographyView(services, ui, Text(UserValue(setting))),
            "embedding" => new RemoteEmbeddingView(services, ui),
            "rules" => new RemoteRulesView(services, ui),
            "profiles" => new RemoteProfilesView(services, ui),
            "toolSources" => new RemoteToolSourcesView(services, ui, config.Projects),
            "mcp" => new RemoteMcpView(services, ui, config.Projects),
            _ => null,
        };
        if (own is not null)
        {
            // Add returns false for an editor already on the page, and the setting is then left
            // out.
            return editors.Add(setting.Editor!) ? RemoteLayout.Field(setting.Name, Own(own, groupOwners)) : null;
        }

        // User-scoped settings ignore the page's project.
        var chosen = setting.Scope == "User" ? null : project;
        var current = chosen is { } id
            ? setting.Values.FirstOrDefault(item => item.ProjectId == id)?.Value
            : null;
        // The project's own value wins, then the user value: with project P chosen and no value
        // stored for P, the user value is shown.
        var value = current ?? UserValue(setting);
        var unit = setting.Unit is { } suffix ? setting.Name + " (" + suffix + ")" : setting.Name;
        // A Project-scoped setting with no project chosen shows its user value as text, with a
        // prompt and no editor.
        Control editorControl = setting.Scope == "Project" && chosen is null
            ? PanelParts.Status((value is { } shown ? Text(shown) + " · " : string.Empty) +
                "Choose a project to change it.")
            : Editor(owner, setting, chosen, value, unit);
        // Without a description the editor is returned bare; otherwise the description goes
        // beneath it.
        if (setting.Description.Length == 0)
        {
            return editorControl;
        }

        var detail = RemoteLayout.Detail(setting.Description);
        detail.Margin = new Thickness(10, 0, 10, 3);
        return Forms.Stack(0, children: [editorControl, detail]);
    }

    /// <summary>
    /// Chooses a control by the setting's Editor. A "choice" or "choiceList" without choices falls
    /// through to the plain text box.
    /// </summary>
    private Control Editor(string owner, RemoteSetting setting, Guid? project, JsonElement? value, string label)
    {
        switch (setting.Editor)
        {
            case "Boolean":
                // Only a JSON true starts the switch on; false, a missing value or any other kind
                // starts it off.
                var toggle = new ToggleSwitch { IsChecked = value is { ValueKind: JsonValueKind.True } };
                toggle.OnContent = label;
                toggle.OffContent = label;
                toggle.Classes.Add("panel-check");
                toggle.IsCheckedChanged += (_, _) => _ = SetAsync(owner, setting, project, JsonSerializer.SerializeToElement(toggle.IsChecked == true));
                AutomationProperties.SetName(toggle, setting.Name);
                return PanelParts.FlatRow(toggle);
            case "choice" when setting.Choices is { } choices:
                // The picked choice value is sent as a JSON string.
                return RemoteLayout.Field(label, Forms.Select(choices.Select(choice => (choice.Value, choice.Label)).ToList(), value is { } one ? Text(one) : null,
                    picked => SetAsync(owner, setting, project, JsonSerializer.SerializeToElement(picked))));
            case "choiceList" when setting.Choices is { } choices:
                // Only string elements of a stored array count as chosen.
                var chosen = new HashSet<string>(Items(value));
                List<CheckBox> boxes = [];
                // Any box change sends the whole checked set in choice order: with a and c checked
                // out of a, b, c, it sends ["a","c"].
                EventHandler<RoutedEventArgs> changed = (_, _) => _ = SetAsync(owner, setting, project, JsonSerializer.SerializeToElement(
                    boxes.Where(item => item.IsChecked == true).Select(item => (string)item.Tag!).ToArray()));
                foreach (var choice in choices)
                {
                    var box = new CheckBox { Content = choice.Label, IsChecked = chosen.Contains(choice.Value), Tag = choice.Value };
                    box.Classes.Add("panel-check");
                    box.IsCheckedChanged += changed;
                    boxes.Add(box);
                }

                return RemoteLayout.Field(label, Forms.Stack(spacing: 2, children: [.. boxes]));
            case "stringList":
                // On Set the text is split on '\n' with trimming and blank lines dropped, so
                // "x\r\n\r\ny" sends ["x","y"], since trimming also removes the '\r'.
                var lines = new TextBox { Text = string.Join(Environment.NewLine, Items(value)), AcceptsReturn = true, MinHeight = 60 };
                lines.PlaceholderText = "One per line";
                lines.Margin = new Thickness();
                lines.Classes.Add("panel-text");
                AutomationProperties.SetName(lines, setting.Name);
                return RemoteLayout.BoxField(label, lines, PanelParts.RowButton("Set", () => SetAsync(owner, setting, project,
                    JsonSerializer.SerializeToElement((lines.Text ?? string.Empty)
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))));
            // All other editors get a text box whose entry SetTypedAsync converts by the setting's
            // Type.
            default:
                var typed = new TextBox { Text = value is { } text ? Text(text) : null };
                typed.Classes.Add("panel-search");
                AutomationProperties.SetName(typed, setting.Name);
                var set = PanelParts.RowButton("Set", () => SetTypedAsync(owner, setting, project, typed.Text ?? string.Empty));
                return RemoteLayout.BoxField(label, typed, set);
        }
    }

    /// <summary>
    /// The user value is the entry with no project.
    /// </summary>
    private static JsonElement? UserValue(RemoteSetting setting) =>
        setting.Values.FirstOrDefault(item => item.ProjectId is null)?.Value;

    /// <summary>
    /// Strings show unquoted; any other JSON shows its raw text, so 5 shows "5" and true shows
    /// "true". A missing value shows empty.
    /// </summary>
    private static string Text(JsonElement? value) => value is { ValueKind: JsonValueKind.String } text
        ? text.GetString() ?? string.Empty
        : value?.GetRawText() ?? string.Empty;

    /// <summary>
    /// A missing value or one that is not an array gives no items; non-string elements are skipped.
    /// </summary>
    private static IEnumerable<string> Items(JsonElement? value) => value is not { ValueKind: JsonValueKind.Array } list
        ? []
        : list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!);

    /// <summary>
    /// Any Type other than Integer or Number is sent as a JSON string. "1.5" fails for Integer and
    /// shows the message, while double.Parse also accepts thousands separators, so "1,000" becomes
    /// 1000 for Number.
    /// </summary>
    private Task SetTypedAsync(string owner, RemoteSetting setting, Guid? project, string typed)
    {
        JsonElement value;
        try
        {
            // Integers and numbers are parsed with the invariant culture, so "1.5" is read the
            // same under every locale. A bad entry shows a message and sends nothing. A value too
            // large for long throws OverflowException, which shows the same message.
            value = setting.Type switch
            {
                "Integer" => JsonSerializer.SerializeToElement(long.Parse(typed, CultureInfo.InvariantCulture)),
                "Number" => JsonSerializer.SerializeToElement(double.Parse(typed, CultureInfo.InvariantCulture)),
                _ => JsonSerializer.SerializeToElement(typed),
            };
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            Show(setting.Name + " must be a number.");
            return Task.CompletedTask;
        }

        return SetAsync(owner, setting, project, value);
    }

    /// <summary>
    /// Sends the owner, the project (null for the user value), the setting key and the value;
    /// success rebuilds the view.
    /// </summary>
    private Task SetAsync(string owner, RemoteSetting setting, Guid? project, JsonElement value) =>
        ChangeAsync("setting.set", new RemoteSettingSet(owner, project, setting.SettingKey, value), "The change is saved.");

    /// <summary>
    /// The stored secret is never read back; the placeholder only says whether one is set. Set
    /// sends the box text, and Clear sends null and is enabled only while a secret is set.
    /// </summary>
    private StackPanel Secret(string owner, RemoteSecretState secret)
    {
        var box = new TextBox { PasswordChar = '•', PlaceholderText = secret.IsSet ? "Set" : "Not set" };
        box.Classes.Add("panel-search");
        AutomationProperties.SetName(box, secret.Name);
        var set = PanelParts.RowButton("Set", () => box.Text is null ? Task.CompletedTask : ChangeAsync("secret.set",
            new RemoteSecretSet(owner, secret.SecretKey, box.Text), "The change is saved."));
        var clear = PanelParts.RowButton("Clear", () => ChangeAsync("secret.set",
            new RemoteSecretSet(owner, secret.SecretKey, null), "The change is saved."));
        clear.IsEnabled = secret.IsSet;
        return RemoteLayout.BoxField(secret.Name, box, set, clear);
    }

    /// <summary>
    /// Each provider gets an Add row that opens a new draft by provider ID, and each of its
    /// connections gets Edit, by connection ID only, and Remove.
    /// </summary>
    private StackPanel Connections(RemoteConnectionList list)
    {
        StackPanel stack = Forms.Stack(0);
        foreach (var provider in list.Providers)
        {
            var head = Named(provider.Name);
            stack.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(head,
                PanelParts.RowButton("Add", () => EditAsync(provider.ProviderId, null))), head));
            foreach (var connection in provider.Connections)
            {
                var shown = Named(connection.Name);
                stack.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(shown,
                    PanelParts.RowButton("Edit", () => EditAsync(null, connection.ConnectionId)),
                    PanelParts.RowButton("Remove", () => RemoveAsync(connection))), shown));
            }
        }

        return stack;
    }

    private static TextBlock Named(string text)
    {
        var name = PanelParts.Name();
        name.Text = text;
        return name;
    }

    /// <summary>
    /// Removes only after confirmation; ChangeAsync then toasts with the connection's name and
    /// rebuilds.
    /// </summary>
    private async Task RemoveAsync(RemoteConnectionSummary connection)
    {
        if (!await ui.ConfirmAsync(new ConfirmationRequest("Remove connection",
            "Remove " + connection.Name + " and its credential from that Harness?", "Remove", true)).ConfigureAwait(true))
        {
            return;
        }

        await ChangeAsync("connection.remove", new RemoteConnectionRemove(connection.ConnectionId),
            connection.Name + " is removed.").ConfigureAwait(true);
    }

    /// <summary>
    /// Asks the host for a draft, either a new one for a provider or an existing connection. A
    /// failed request shows its error and stops.
    /// </summary>
    private async Task EditAsync(string? providerId, string? connectionId)
    {
        var draft = await TryAsync(() =>
            Control.RequestAsync<RemoteConnectionDraft>(
                "connection.open", new RemoteConnectionOpen(providerId, connectionId), "connection.draft")).ConfigureAwait(true);
        if (draft is null)
        {
            return;
        }

        var editor = new RemoteConnectionEditor(Control, services.Browser, draft);
        if (await editor.ShowAsync(ui).ConfigureAwait(true))
        {
            services.Toast("The connection is saved.");
        }

        // Refreshes after the editor closes whether or not it saved.
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Sends a change and expects an "ok" reply. A failure caught by TryAsync skips the toast and
    /// the refresh. Success rebuilds everything, disposing and recreating every owner view.
    /// </summary>
    private async Task ChangeAsync(string type, object body, string done = "The change is saved.")
    {
        var changed = await TryAsync<RemoteEmpty>(async () =>
        {
            (await Control.SendRequestAsync(type, body).ConfigureAwait(true)).Expect("ok");
            return RemoteEmpty.Value;
        }).ConfigureAwait(true);
        if (changed is null)
        {
            return;
        }

        services.Toast(done);
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Null means failure, which is why T must be a class. Success clears the message; the listed
    /// exception types are shown and swallowed, and any other exception reaches the caller.
    /// </summary>
    private async Task<T?> TryAsync<T>(Func<Task<T>> request) where T : class
    {
        try
        {
            T value = await request().ConfigureAwait(true);
            Show(null);
            return value;
        }
        catch (Exception error) when (error is RemoteErrorException or RemoteUnavailableException or TimeoutException
            or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException)
        {
            // Host errors show their Shown text; the other caught types show their exception
            // message.
            Show(error is RemoteErrorException remote ? remote.Shown : error.Message);
            return null;
        }
    }

    /// <summary>
    /// Posted to the UI thread so background callers can use it; null hides the message line.
    /// </summary>
    private void Show(string? text) => Dispatcher.UIThread.Post(() =>
    {
        message.Text = text ?? string.Empty;
        message.IsVisible = text is not null;
    });
}
