/*
 * Renders the MCP servers settings page and keeps it in step with the host. The constructor builds
 * the layout, subscribes to the host's change, selection and log events, and then reads the host's
 * selected project and the project list. Every asynchronous step goes through RunAsync, which
 * turns failures into a notice and then calls Render. Render fills the picker, the notice and both
 * lists from the fields. ShowSide rebuilds the side pane from logKey, selected and the shown
 * project, and the editor sheets open over the page on the backdrop.
 */
namespace Taldenix.Agent.Plugins.Mcp;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

/// <summary>
/// The MCP settings page. It shows two lists: the servers of the project being shown and the
/// servers of every project. Each row gives a server's state and actions. The chosen server's
/// details fill the side pane, and the editor and tool filters open as a sheet over the page.
///
/// The page holds no state of its own: the host's requests and logs are the whole of it.
/// </summary>
internal sealed class McpServersView : UserControl, IDisposable
{
    private readonly McpServersBinding binding;
    private readonly IMcpServersHost host;
    /// <summary>
    /// Passed to most host calls and to every child view; once it is cancelled, RunAsync drops the
    /// resulting OperationCanceledException without a notice or a render.
    /// </summary>
    private readonly CancellationToken lifetime;
    /// <summary>
    /// The host's Changed event calls Request on this; its callback, run at background priority,
    /// reloads projects and rows unless the page is disposed.
    /// </summary>
    private readonly UiRefresh changed;
    private readonly ContentControl list = new();
    private readonly ComboBox picker = new() { MinWidth = 200 };
    /// <summary>
    /// The "All projects" entry has a null project and is keyed as Guid.Empty, so Render finds it
    /// with shown ?? Guid.Empty; for example, with shown null, Find(Guid.Empty) gives that entry.
    /// </summary>
    private readonly KeyedViews<Guid, (Guid? Project, string Label), ComboBoxItem> choices = new(
        choice => choice.Project is { } identity ? identity : Guid.Empty,
        choice => new ComboBoxItem { Content = choice.Label, Tag = choice.Project },
        (item, choice) => item.Content = choice.Label);
    private readonly Button pluginLog;
    private readonly TextBlock noticeText = McpUi.Text(string.Empty);
    private readonly Border noticeFrame;
    private readonly StackPanel projectPart = new() { Spacing = 8 };
    private readonly TextBlock projectHeading = McpUi.Heading(string.Empty, 3);
    private readonly TextBlock everyProjectText = McpUi.Text(string.Empty, "muted");
    private readonly Problems projectProblems = new();
    private readonly Problems everyProjectProblems = new();
    private readonly ServerList projectList;
    private readonly ServerList everyProjectList;
    private readonly ContentControl side = new() { Margin = new(16, 0, 0, 0) };
    /// <summary>
    /// Hidden until a sheet opens; it is added after the page in the layered panel, so it covers
    /// the page and holds sheetFrame.
    /// </summary>
    private readonly Border backdrop = new() { IsVisible = false };
    private readonly Border sheetFrame = new() { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new(24) };
    /// <summary>
    /// Null when no sheet is open; otherwise it reports whether the open sheet has unsaved edits.
    /// </summary>
    private Func<bool>? sheetDirty;
    private IReadOnlyList<ProjectSnapshot> projects = [];
    /// <summary>
    /// The project whose servers are shown; null means all projects.
    /// </summary>
    private Guid? shown;
    /// <summary>
    /// Set by the first pick in the picker and never cleared, after which host selection changes
    /// are ignored.
    /// </summary>
    private bool projectChosen;
    /// <summary>
    /// Rows of both levels for the shown project, as last read; Render splits them by Level.
    /// </summary>
    private IReadOnlyList<McpServerRowState> rows = [];
    private string? selected;
    /// <summary>
    /// While set, the side pane shows this log instead of the chosen server's details.
    /// </summary>
    private string? logKey;
    private Guid? logProject;
    private string logTitle = string.Empty;
    private string? notice;
    private bool noticeFailed;
    /// <summary>
    /// reading and readAgain serialize ReadRowsAsync, so only one read runs at a time.
    /// </summary>
    private bool reading;
    private bool readAgain;
    /// <summary>
    /// True while Render sets the picker, so the picker's SelectionChanged handler ignores that
    /// change.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Read and written through Volatile, while the UI change it leads to is posted to the UI
    /// thread.
    /// </summary>
    private bool pluginLogShown;
    private bool disposed;

    public McpServersView(McpServersBinding binding, CancellationToken lifetime)
    {
        this.binding = binding;
        this.host = binding.Host;
        this.lifetime = lifetime;

        // Binds the backdrop brush to the "bg.brush.60" resource, so it follows resource changes.
        this.backdrop[!Border.BackgroundProperty] = this.backdrop.GetResourceObservable("bg.brush.60").ToBinding();
        // Only presses on the backdrop itself close the sheet, not those on the sheet inside it,
        // and a sheet with unsaved edits stays open.
        this.backdrop.PointerPressed += (_, args) => { if (args.Source == this.backdrop && this.sheetDirty?.Invoke() == false) this.CloseSheet(); };
        this.backdrop.Child = this.sheetFrame;
        this.sheetFrame.Classes.Add("mcp-editor");
        this.pluginLog = McpUi.Button("Plugin log", "link", () => this.OpenPluginLog(), "sm");
        this.noticeFrame = new() { Child = this.noticeText, Padding = new(10, 5) };
        this.projectList = new(this, "Project servers");
        this.everyProjectList = new(this, "Servers from all projects");
        // Runs when the host reports a change, and rereads both the project list and the rows.
        this.changed = new(() => { if (!this.disposed) this.RunAsync("reading the servers", this.LoadProjectsAsync); }, DispatcherPriority.Background);

        this.AddHandler(
            KeyDownEvent,
            (_, args) =>
            {
                // With no sheet open, the null check yields true and Escape is ignored; with a
                // sheet open, Escape closes it only if it has no unsaved edits.
                if (args.Key != Key.Escape || (this.sheetDirty?.Invoke() ?? true)) return;
                args.Handled = true;
                this.CloseSheet();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        AutomationProperties.SetName(this, "MCP servers");

        // The lists get a fixed 340-pixel column, and the side pane takes the rest.
        Grid bus = new() { ColumnDefinitions = new("340,*"), Margin = new(0, 8, 0, 0) };
        Grid.SetColumn(this.side, 1);
        bus.Children.Add(this.list);
        bus.Children.Add(this.side);

        DockPanel page = new();
        Control header = this.Header();
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        page.Children.Add(bus);
        this.list.Content = this.Lists();

        // The backdrop is added after the page so that it draws over it.
        Panel layered = new();
        layered.Children.Add(page);
        layered.Children.Add(this.backdrop);
        this.Content = layered;

        // These three subscriptions are undone in Dispose.
        host.Changed += this.changed.Request;
        host.SelectionChanged += this.OnSelectionChanged;
        host.LogAppended += this.OnLogAppended;
        // Draws empty lists and the placeholder pane before any data arrives.
        this.Render();
        this.ShowSide();
        // Starts from the host's selected project, then reads the projects and rows for it.
        this.RunAsync(
            "reading the projects",
            async () =>
            {
                this.shown = await host.SelectedProjectAsync(this.lifetime);
                await this.LoadProjectsAsync();
            });
    }

    private Guid? Project => this.shown;

    /// <summary>
    /// Null when all projects are shown or when the shown id is not in the project list.
    /// </summary>
    private string? ProjectName => this.projects.FirstOrDefault(item => item.Id == this.Project)?.Name;

    public void Dispose()
    {
        // Set first, so posted callbacks, the read loop and RunAsync stop touching the view.
        this.disposed = true;
        (this.side.Content as IDisposable)?.Dispose();
        this.host.Changed -= this.changed.Request;
        this.host.SelectionChanged -= this.OnSelectionChanged;
        this.host.LogAppended -= this.OnLogAppended;
    }

    private async Task LoadProjectsAsync()
    {
        // Remembered so that the side pane is rebuilt only when the shown project changes.
        Guid? before = this.Project;
        this.projects = await this.host.ListProjectsAsync(this.lifetime);

        // A shown project that no longer exists falls back to all projects.
        if (this.shown is { } current && this.projects.All(item => item.Id != current)) this.shown = null;

        await this.ReadRowsAsync();
        // Details and logs are built for one project, so a change of project rebuilds the pane.
        if (this.Project != before) this.ShowSide();
    }

    /// <summary>One pass at a time, repeated while a newer request came in, keeps an older answer
    /// from standing after a newer one.</summary>
    private async Task ReadRowsAsync()
    {
        // Example: a read for project P is running when the user picks Q; this call sets readAgain
        // and returns at once, so its caller renders the old rows, and the running loop then reads
        // again with Q and its caller renders those.
        if (this.reading)
        {
            this.readAgain = true;
            return;
        }

        this.reading = true;

        try
        {
            do
            {
                this.readAgain = false;
                // Reads the current Project on each pass, so the last pass uses the latest choice.
                this.rows = await this.host.RowsAsync(this.Project, this.lifetime);
            }

            while (this.readAgain && !this.disposed);
        }

        finally { this.reading = false; }
    }

    /// <summary>The page follows the project the host selects until a project is chosen on the page
    /// itself; from then on the page keeps its own choice.</summary>
    private void OnSelectionChanged(Guid? selection)
    {
        // A null selection from the host leaves the page as it is.
        if (this.disposed || selection is not { } identity) return;
        // projectChosen is checked when the posted callback runs, not when the event fires.
        Dispatcher.UIThread.Post(() => this.RunAsync(
            "following the selected project",
            () =>
            {
                if (this.projectChosen) return Task.CompletedTask;
                this.shown = identity;
                return this.LoadProjectsAsync();
            }));
    }

    /// <summary>
    /// Example: projects "beta" and "Alpha" give All projects, Alpha, beta, since names sort
    /// without regard to case.
    /// </summary>
    internal static IReadOnlyList<(Guid? Project, string Label)> ShowingChoices(IEnumerable<ProjectSnapshot> projects)
    {
        List<(Guid?, string)> result = [(null, "All projects")];
        result.AddRange(projects.OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase).Select(project => ((Guid?)project.Id, project.Name)));
        return result;
    }

    private void OnLogAppended(string key)
    {
        // Only the first "plugin" log entry does anything: it reveals the Plugin log button, and
        // later entries return here.
        if (this.disposed || key != "plugin" || Volatile.Read(ref this.pluginLogShown)) return;
        Volatile.Write(ref this.pluginLogShown, true);
        Dispatcher.UIThread.Post(() => { if (!this.disposed) this.pluginLog.IsVisible = true; });
    }

    /// <summary>
    /// Example: a row named "files" whose result message is "Signed in" gives the notice "files:
    /// Signed in"; a null message clears the notice, and a failed result shows it as an alert.
    /// </summary>
    private Task ActAsync(string operation, Func<Task<CommandResult>> action, string? prefix)
        => this.RunAsync(operation, async () =>
        {
            CommandResult result = await action();
            this.noticeFailed = !result.Succeeded;
            this.notice = result.Message is null ? null : prefix + result.Message;
            await this.ReadRowsAsync();
        });

    /// <summary>
    /// Choosing a server closes any open log and clears the notice.
    /// </summary>
    private void Select(string controlKey)
    {
        this.selected = controlKey;
        this.logKey = null;
        this.notice = null;
        this.ShowSide();
        this.Render();
    }

    /// <summary>The editor and the tool filters open as a sheet over the page; closing the sheet
    /// leaves the server chosen. A sheet opened over another replaces it.</summary>
    private void ShowSheet(Control content, Func<bool> dirty)
    {
        this.sheetFrame.Child = content;
        this.sheetDirty = dirty;
        this.backdrop.IsVisible = true;
    }

    private void CloseSheet()
    {
        this.backdrop.IsVisible = false;
        this.sheetFrame.Child = null;
        this.sheetDirty = null;
    }

    /// <summary>
    /// Add server passes the shown project as the level; the details pane passes null with the
    /// server's key and form.
    /// </summary>
    private void OpenEditor(Guid? level, string? controlKey, McpServerForm? form)
    {
        this.notice = null;
        McpServerEditor editor = new(this.binding, level, controlKey, form, this.Saved, this.CloseSheet, this.lifetime);
        this.ShowSheet(editor, () => editor.Dirty);
        // Render clears the notice that was removed above.
        this.Render();
    }

    private void OpenFilters(McpServerDetails server)
    {
        McpToolFiltersEditor filters = new(this.binding, server, this.Project, this.ProjectName, this.CloseSheet, this.lifetime);
        this.ShowSheet(filters, () => filters.Dirty);
    }

    /// <summary>
    /// After a save, the sheet closes, the saved server becomes the chosen one and the rows are
    /// reread.
    /// </summary>
    private void Saved(string controlKey)
    {
        this.CloseSheet();
        this.Select(controlKey);
        this.RunAsync("reading the servers", this.ReadRowsAsync);
    }

    /// <summary>
    /// Clears the choice so that the pane goes back to the placeholder, and shows the removal text
    /// as a plain notice.
    /// </summary>
    private Task RemovedAsync(string text)
    {
        this.notice = text;
        this.noticeFailed = false;
        this.selected = null;
        this.logKey = null;
        this.ShowSide();
        return this.RunAsync("reading the servers", this.ReadRowsAsync);
    }

    private void OpenLog((string Key, string Title) log)
    {
        this.logKey = log.Key;
        // The log keeps the project that was shown when it was opened.
        this.logProject = this.Project;
        this.logTitle = log.Title;
        this.ShowSide();
    }

    private void OpenPluginLog()
    {
        this.logKey = "plugin";
        // The plugin log belongs to no project.
        this.logProject = null;
        this.logTitle = "Plugin log";
        this.ShowSide();
    }

    /// <summary>
    /// The pane goes back to the chosen server's details, or to the placeholder.
    /// </summary>
    private void CloseLog()
    {
        this.logKey = null;
        this.ShowSide();
    }

    private async Task RunAsync(string operation, Func<Task> action)
    {
        // Cancellation is passed over only once lifetime is cancelled; any other cancellation is
        // reported as a failure.
        try { await action(); }
        catch (OperationCanceledException) when (this.lifetime.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            this.host.LogFailure(operation, exception);
            // Example: "Failed while reading the servers: " followed by the exception message.
            this.notice = $"Failed while {operation}: {exception.Message}";
            this.noticeFailed = true;
        }

        // Renders after success and after a failure, but not after a cancellation of lifetime.
        if (!this.disposed) this.Render();
    }

    private void ShowSide()
    {
        // The previous pane content is disposed before it is replaced.
        if (this.disposed) return;

        (this.side.Content as IDisposable)?.Dispose();

        // An open log takes priority over the chosen server, which takes priority over the
        // placeholder.
        if (this.logKey is { } key)
        {
            this.side.Content = new McpLogView(this.binding, key, this.logProject, this.logTitle, this.CloseLog);
            return;
        }

        if (this.selected is { } controlKey)
        {
            this.side.Content = new McpServerDetailsView(
                this.binding,
                controlKey,
                this.Project,
                this.ProjectName,
                form => this.OpenEditor(null, controlKey, form),
                this.OpenFilters,
                this.OpenLog,
                text => this.RemovedAsync(text),
                this.lifetime);
            return;
        }

        this.side.Content = McpUi.Text("Choose a server to see its details.", "muted");
    }

    private void Render()
    {
        if (this.disposed) return;

        // Apply reconciles the picker's items with the current choices, and syncing keeps this
        // change from counting as a user pick.
        this.syncing = true;
        this.choices.Apply(this.picker.Items, ShowingChoices(this.projects));
        ComboBoxItem? choice = this.choices.Find(this.shown ?? Guid.Empty);
        if (this.picker.SelectedItem != choice) this.picker.SelectedItem = choice;
        this.syncing = false;
        // The button is only ever shown here, never hidden.
        if (this.host.HasPluginLog) this.pluginLog.IsVisible = true;

        this.noticeFrame.IsVisible = this.notice is not null;
        this.noticeText.Text = this.notice;
        // A failed notice gets the alert style; any other notice gets the plain style.
        this.noticeFrame.Classes.Set("mcp-alert", this.noticeFailed);
        this.noticeFrame.Classes.Set("mcp-notice", !this.noticeFailed);

        // The project section appears only when a single project is shown, with its project-level
        // rows and problems.
        if (this.Project is { } project)
        {
            this.projectPart.IsVisible = true;
            string name = this.ProjectName ?? string.Empty;
            this.projectHeading.Text = name;
            AutomationProperties.SetName(this.projectList, $"Servers of {name}");
            this.projectProblems.Show(this.host.Problems(project));
            this.projectList.Show(this.rows.Where(row => row.Row.Level == McpLevel.Project).ToList());
        }

        else this.projectPart.IsVisible = false;

        this.everyProjectText.Text = this.Project is null
            ? "These servers are available in every project. Signing in here sets the global account, which every project uses unless it signs in with its own."
            : "These servers use the global account. Signing in here gives this project its own account, which overrides the global one.";
        // Problems() with no project gives the problems behind the servers shared by all projects.
        this.everyProjectProblems.Show(this.host.Problems());
        this.everyProjectList.Show(this.rows.Where(row => row.Row.Level == McpLevel.Global).ToList());
    }

    // --- views ------------------------------------------------------------------------------

    private sealed class Problems : StackPanel
    {
        /// <summary>
        /// Each problem is its own key, so an existing notice needs no update; duplicates are
        /// removed before Apply, so each problem gets one notice.
        /// </summary>
        private readonly KeyedViews<McpOriginProblem, McpOriginProblem, Border> notices = new(
            problem => problem,
            problem => McpUi.Notice($"{problem.DisplayName} could not be read: {problem.Problem}", true),
            (_, _) => { });

        public Problems() => this.Spacing = 8;

        public void Show(IReadOnlyList<McpOriginProblem> problems)
        {
            this.IsVisible = problems.Count > 0;
            this.notices.Apply(this.Children, [.. problems.Distinct()]);
        }
    }

    private StackPanel Header()
    {
        this.picker.SelectionChanged += (_, _) =>
        {
            // Ignores changes made by Render and cleared selections; any other pick fixes the page
            // on that project from then on.
            if (this.syncing || this.picker.SelectedItem is not ComboBoxItem item) return;
            this.projectChosen = true;
            // The "All projects" item has a null Tag, which shows all projects.
            this.shown = item.Tag as Guid?;
            this.notice = null;
            this.logKey = null;
            this.ShowSide();
            // The chosen server stays chosen, and its details are rebuilt for the new project
            // before the rows are reread.
            this.RunAsync("reading the servers", this.ReadRowsAsync);
        };
        AutomationProperties.SetName(this.picker, "Showing");

        WrapPanel showing = McpUi.Row(McpUi.Text("Showing", "muted"), this.picker);
        showing.Children[0].VerticalAlignment = VerticalAlignment.Center;

        this.pluginLog.IsVisible = this.host.HasPluginLog;

        // A new server is made at the level being shown: the chosen project, or every project.
        WrapPanel actions = McpUi.Row(this.pluginLog, McpUi.Button("Add server", "primary", () => this.OpenEditor(this.Project, null, null), "sm"));
        DockPanel controls = new();
        DockPanel.SetDock(actions, Dock.Right);
        controls.Children.Add(actions);
        controls.Children.Add(showing);

        // Stays hidden until Render has a notice to show.
        this.noticeFrame.IsVisible = false;

        return new StackPanel { Spacing = 8, Children = { controls, this.noticeFrame } };
    }

    private StackPanel Lists()
    {
        this.projectPart.Children.Add(this.projectHeading);
        this.projectPart.Children.Add(this.projectProblems);
        this.projectPart.Children.Add(this.projectList);
        // Hidden until Render finds a project to show.
        this.projectPart.IsVisible = false;

        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                this.projectPart,
                McpUi.Heading("From all projects", 3),
                this.everyProjectText,
                this.everyProjectProblems,
                this.everyProjectList,
            },
        };
    }

    /// <summary>
    /// Builds one row: status dot, name, badges and status on the left, with the sign-in and
    /// consent actions docked on the right.
    /// </summary>
    private DockPanel ServerRow(McpServerRowState current)
    {
        McpServerRow row = current.Row;
        string status = McpServersText.Status(current.Status);
        Border dot = McpUi.Dot(McpServersText.Tone(current.Status));
        AutomationProperties.SetName(dot, status);
        // The tooltip gives the status reason when there is one, and the status text otherwise.
        ToolTip.SetTip(dot, current.Reason ?? status);

        Button name = McpUi.Button(row.Name, "link", () => this.Select(row.ControlKey), "sm");
        name.FontWeight = FontWeight.Medium;
        WrapPanel line = McpUi.Row(dot, name);
        // The origin label is shown only for servers stored elsewhere than Taldenix.
        if (row.Store != McpStore.Taldenix) line.Children.Add(McpUi.Text(row.OriginLabel, "muted"));
        if (row.ConfigurationError is not null) line.Children.Add(McpUi.Chip("invalid", true));
        if (row.OverriddenBy is { } overriddenBy) line.Children.Add(McpUi.Chip(McpServersText.OverriddenBy(overriddenBy, this.ProjectName), false));

        Button state = McpUi.Button(status, "link", () => this.Select(row.ControlKey), "sm");
        state.Classes.Add("muted");
        ToolTip.SetTip(state, current.Reason ?? status);
        line.Children.Add(state);

        // The account text appears only for servers that sign in and only when it is not empty.
        if (current.SignsIn && McpServersText.Account(current) is { Length: > 0 } account)
            line.Children.Add(McpUi.Text(account, "muted"));

        WrapPanel actions = McpUi.Row();
        // While a sign-in waits, only Cancel is offered; otherwise servers that sign in get Sign
        // in, styled secondary once signed in.
        if (current.SigningIn)
        {
            actions.Children.Add(McpUi.Text("Waiting for the browser…", "muted"));
            actions.Children.Add(McpUi.Button("Cancel", "ghost", () => this.host.CancelSignIn(row.ControlKey, this.Project), "xs"));
        }

        else if (current.SignsIn)
        {
            actions.Children.Add(McpUi.Button(
                "Sign in",
                current.SignedIn ? "secondary" : "primary",
                () => this.ActAsync("signing in", () => this.host.SignInAsync(row.ControlKey, this.Project), row.Name + ": "),
                "xs"));

            // With all projects shown, any signed-in server can sign out; with a project shown,
            // only one signed in with the project's own account.
            if (current.SignedIn && (this.Project is null || current.ProjectAccount))
            {
                actions.Children.Add(McpUi.Button(
                    "Sign out",
                    "ghost",
                    () => this.ActAsync("signing out", () => this.host.SignOutAsync(row.ControlKey, this.Project, this.lifetime), row.Name + ": "),
                    "xs"));
            }
        }

        // Consent actions appear only with a project shown and a decision on the row; Allow is
        // hidden once approved, Don't allow once declined, and any other decision shows both.
        if (this.Project is { } consentProject && current.Consent is { } consent)
        {
            if (consent != McpConsentDecision.Approved)
            {
                actions.Children.Add(McpUi.Button(
                    "Allow",
                    "primary",
                    () => this.ActAsync("allowing a server", () => this.host.AllowAsync(row.ControlKey, consentProject, true, this.lifetime), row.Name + ": "),
                    "xs"));
            }

            if (consent != McpConsentDecision.Declined)
            {
                actions.Children.Add(McpUi.Button(
                    "Don't allow",
                    "ghost",
                    () => this.ActAsync("not allowing a server", () => this.host.AllowAsync(row.ControlKey, consentProject, false, this.lifetime), row.Name + ": "),
                    "xs"));
            }
        }

        StackPanel text = new() { Spacing = 2, Children = { line, McpUi.Text(McpServersText.Transport(row), "muted") } };

        // The actions are added first and docked right, so the text fills the rest of the row.
        DockPanel result = new();
        DockPanel.SetDock(actions, Dock.Right);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        result.Children.Add(actions);
        result.Children.Add(text);
        return result;
    }

    /// <summary>
    /// Ruled is true for every row but the first and draws a top rule between rows.
    /// </summary>
    private sealed record RowItem(McpServerRowState State, Guid? Project, string? ProjectName, bool Selected, bool Ruled);

    /// <summary>One of the two lists of servers, with a line saying so when it is empty.</summary>
    private sealed class ServerList : Border
    {
        private readonly McpServersView page;
        private readonly Border none = new() { Child = McpUi.Text("None", "muted"), Padding = new(10, 6) };
        private readonly StackPanel items = new();
        /// <summary>
        /// Rows are matched by ControlKey, so a server keeps its row view across renders.
        /// </summary>
        private readonly KeyedViews<string, RowItem, ServerRowView> rows;

        public ServerList(McpServersView page, string label)
        {
            this.page = page;
            this.rows = new(item => item.State.Row.ControlKey, item => new ServerRowView(page, item), (view, item) => view.Show(item));

            Panel list = new StackPanel { Children = { this.none, this.items } };
            this.Child = list;
            this.Classes.Add("mcp-list");
            AutomationProperties.SetName(this, label);
        }

        public void Show(IReadOnlyList<McpServerRowState> states)
        {
            // An empty list shows "None" instead of rows.
            this.none.IsVisible = states.Count == 0;
            Guid? project = this.page.Project;
            string? name = this.page.ProjectName;
            this.rows.Apply(
                this.items.Children,
                [.. states.Select((state, index) => new RowItem(state, project, name, state.Row.ControlKey == this.page.selected, index > 0))]);
        }
    }

    /// <summary>One server's row in a list. The row keeps its content while its server, project and
    /// project name stay the same, and builds it again only when one of them changes.</summary>
    private sealed class ServerRowView : Border
    {
        private readonly McpServersView page;
        private RowItem? shown;

        public ServerRowView(McpServersView page, RowItem item)
        {
            this.page = page;
            this.Padding = new(10, 6);
            this[!BorderBrushProperty] = this.GetResourceObservable("line.brush").ToBinding();
            this.Show(item);
        }

        public void Show(RowItem item)
        {
            // Selected and Ruled change only the style and border; the content is rebuilt only
            // when the state, project or project name differs, as compared here with !=.
            if (this.shown is null || this.shown.State != item.State || this.shown.Project != item.Project || this.shown.ProjectName != item.ProjectName)
                this.Child = this.page.ServerRow(item.State);

            this.Classes.Set("mcp-selected", item.Selected);
            this.BorderThickness = item.Ruled ? new(0, 1, 0, 0) : default;
            this.shown = item;
        }
    }
}
