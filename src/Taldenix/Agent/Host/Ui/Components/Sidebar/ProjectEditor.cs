using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using Avalonia.Media;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
/// The edit form for one project's settings: its name, agent name, appearance, instructions,
/// default model, file access, granted directories, workspace repositories and archived
/// sessions. <see cref="Open"/> shows it in a sheet and <see cref="Close"/> puts it away. The
/// unsaved changes are held by <see cref="ProjectSidebarState"/> as an edit draft, so they are
/// still there when the editor remounts.
/// </summary>
public sealed class ProjectEditor : Watching<ProjectEditor.Shown>
{
    // The base a new workspace repository entry starts with.
    private const string DefaultWorkspaceBase = "origin/dev";

    private readonly ProjectSidebarState state;
    private readonly ISessionsView sessions;
    private readonly ISessionCommands commands;
    private readonly IFilePicker picker;
    private readonly CoreSettings settings;
    private readonly AgentReadScope? guard;
    private readonly Project project;
    private readonly IReadOnlyList<ModelChoice> models;
    private readonly Func<ProjectUpdate?, Task> closed;
    private readonly ModalLayer layer;
    private readonly ProjectEditorDraft initial;
    private readonly TextBox name = new();
    private readonly TextBox agentName = new() { PlaceholderText = "Taldenix" };
    private readonly TextBox instructions = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, PlaceholderText = "Standing instructions every session in this project starts with." };
    private readonly ComboBox model;
    private readonly ComboBox filePermission;
    private readonly TextBlock primary = Forms.Text(string.Empty, "path", "folder");
    private readonly StackPanel directories = Forms.Stack(4);
    private readonly StackPanel directoryList = Forms.Stack(4);
    // A directory keeps one row keyed by its path; its level and refusal reason are updated
    // in place.
    private readonly KeyedViews<string, (string Path, bool Read, string? Refusal), Border> directoryRows;
    private readonly ComboBox primaryLevel;
    private readonly Border primaryRow;
    private readonly StackPanel workspaceRows = Forms.Stack(4);
    // One row per workspace entry, keyed by the entry text.
    private readonly KeyedViews<string, WorkspaceRepository, Border> workspaceViews;
    private readonly TextBlock workspaceNone = Forms.Text(
        "No repositories: a worktree is a single worktree of the Primary folder.", "paths-none");
    private readonly ComboBox newRepositoryBox = new();
    private readonly TextBox newBaseBox = new() { Text = DefaultWorkspaceBase };
    private readonly Button addRepository;
    private readonly WrapPanel workspaceAdd;
    private readonly StackPanel archivedRows = Forms.Stack(4);
    private readonly KeyedViews<Guid, ArchivedSession, Border> archivedViews;
    private readonly StackPanel archived;
    private readonly TextBlock saveError = Forms.Text(string.Empty, "workspace-problem");
    private readonly Button save;
    private Sheet sheet = null!;
    // The workspace repositories as saved in the settings, read once in InitializeAsync.
    private ImmutableArray<string> storedWorkspace = ImmutableArray<string>.Empty;
    // What the workspace was last checked against: checking touches the volume, so the same
    // entries, primary and directories are not checked again.
    private (ImmutableArray<string> Workspace, string Primary, ImmutableArray<string> Directories)? checkedFor;
    private IReadOnlyList<WorkspaceRepository> workspaceEntries = [];
    // Repositories discovered under the project's folders.
    private IReadOnlyList<string> foundRepositories = [];
    // The discovered repository chosen in the add row.
    private string newRepository = string.Empty;
    private string newBase = DefaultWorkspaceBase;
    // Set while this editor moves a control's content; its change handlers skip then, so a
    // flush applying the latest draft cannot write the same values back as a new change.
    private bool syncing;
    // The project's icon preview, and the colour's validation error.
    private readonly Border preview = new() { Padding = new Avalonia.Thickness(8) };
    private readonly TextBlock colourError = Forms.Text(string.Empty, "error");
    // The shared icon picker and colour palette.
    private readonly IconPicker iconPicker;
    private readonly ColorPicker colourPicker;
    // The icon and colour the preview's glyph was last built for.
    private (string? Icon, string? Color)? shownGlyph;
    // Set once an answer left, so a later dismissal does not fire the closed hook a second time.
    private bool answered;

    /// <summary>
    /// One shown frame of the project editor: the draft, the workspace repositories as checked,
    /// the archived sessions of the project, and the granted directories the guard refuses.
    /// </summary>
    public sealed record Shown(
        ProjectEditorDraft Draft,
        ShownList<WorkspaceRepository> Workspace,
        ShownList<ArchivedSession> Archived,
        ShownList<Refusal> Refused);

    /// <summary>
    /// One granted directory the guard refuses, with the reason.
    /// </summary>
    public sealed record Refusal(string Path, string Reason);

    /// <summary>One archived session of the project.</summary>
    public sealed record ArchivedSession(Guid Id, string Title);

    private ProjectEditor(ModalLayer layer, ProjectSidebarState state, ISessionsView sessions, ISessionCommands commands, IFilePicker picker, CoreSettings settings, AgentReadScope? guard, Project project, IReadOnlyList<ModelChoice> models, Func<ProjectUpdate?, Task> closed)
    {
        this.layer = layer;
        this.state = state;
        this.sessions = sessions;
        this.commands = commands;
        this.picker = picker;
        this.settings = settings;
        this.guard = guard;
        this.project = project;
        this.models = models;
        this.closed = closed;

        // The seed mirrors the saved project. The working directory is filtered out of the extra
        // directories so the primary only ever shows in its own row. An empty ModelKey stands for
        // no pinned default.
        initial = new ProjectEditorDraft(
            project.Id,
            project.Name,
            project.AgentName ?? string.Empty,
            project.Icon,
            project.Color,
            project.Instructions ?? string.Empty,
            project.WorkingDirectory,
            project.AdditionalDirectories?.Where(path => path != project.WorkingDirectory).ToImmutableArray() ?? [],
            project.DefaultModel is { } selection ? ModelKeys.For(selection.Route) : string.Empty,
            FilePermission: project.FilePermission)
        { ReadDirectories = [.. project.ReadDirectories] };

        // Each edit goes through Edit, which ignores changes made while syncing, so Render setting
        // these texts is not taken as typing.
        name.TextChanged += (_, _) => Edit(draft => draft with { Name = name.Text ?? string.Empty });
        agentName.TextChanged += (_, _) => Edit(draft => draft with { AgentName = agentName.Text ?? string.Empty });
        instructions.TextChanged += (_, _) => Edit(draft => draft with { Instructions = instructions.Text ?? string.Empty });
        save = Forms.Button("Save", "primary", SaveAsync);
        saveError.IsVisible = false;

        preview.Classes.Add("project-icon-preview");

        iconPicker = new IconPicker(ProjectIcons.Catalog, initial.Icon, icon =>
            Edit(current => current with { Icon = icon }));
        colourPicker = new ColorPicker(initial.Color, ProjectIcons.Presets, SetColor);

        var appearance = Forms.Row([
            preview,
            Forms.Field("Project icon", iconPicker),
            Forms.Stack(4, Forms.Field("Project color", colourPicker), colourError),
            Forms.Button("Reset appearance", "ghost", () => Edit(current => current with { Icon = null, Color = null })),
        ]);
        appearance.Classes.Add("project-appearance");

        // "Use the model last chosen" stands for no default; picking a listed model pins the
        // project to it.
        List<(string Value, string Label)> modelEntries = [("", "Use the model last chosen")];
        // Each listed model is keyed by ModelKeys of its route, the same key the draft stores.
        modelEntries.AddRange(models.Select(choice => (Key(choice), choice.Label)));
        model = Forms.Select(modelEntries, initial.ModelKey, key =>
            Edit(current => current with { ModelKey = key }));

        filePermission = Forms.Select(new[] { PermissionMode.ReadOnly, PermissionMode.ReadWrite, PermissionMode.FullAccess }.Select(mode => (Value: mode.ToString(), Label: FilePermissionLabel(mode))).ToList(),
            project.FilePermission.ToString(), mode =>
                Edit(current => current with { FilePermission = Enum.Parse<PermissionMode>(mode) }));

        // Membership is the directory itself — its level and refusal are per-row content
        // changes.
        directoryRows = new(row => row.Path, DirectoryRow, (view, row) => ShowDirectoryRow(view, row.Read, row.Refusal));

        // The project's own folder reads a level too, selected like any extra directory.
        primaryLevel = Forms.Select([("read", "Read"), ("read-write", "Read/Write")],
            initial.ReadDirectories.Contains(initial.Primary) ? "read" : "read-write",
            value => SetRead(Draft.Primary, value == "read"));
        primaryRow = Forms.ListRow([primary, primaryLevel, new Badge("Primary")]);
        directories.Children.Add(primaryRow);
        directories.Children.Add(directoryList);

        workspaceViews = new KeyedViews<string, WorkspaceRepository, Border>(entry => entry.Entry, WorkspaceRow, ShowWorkspaceRow);
        var repositories = Forms.Stack(4, workspaceRows, workspaceNone);
        repositories.Classes.Add("workspace-repositories");

        // The add row builds once; its handlers read the current fields.
        addRepository = Forms.Button("Add repository", "secondary", AddRepository, enabled: false);
        addRepository.VerticalAlignment = VerticalAlignment.Bottom;
        newRepositoryBox.SelectionChanged += (_, _) =>
        {
            if (syncing) return;
            newRepository = (newRepositoryBox.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
            EnableAdd();
        };
        newBaseBox.TextChanged += (_, _) => { newBase = newBaseBox.Text ?? string.Empty; EnableAdd(); };
        workspaceAdd = Forms.Row([Forms.Field("Repository", newRepositoryBox), Forms.Field("Base", newBaseBox), addRepository]);
        workspaceAdd.Classes.Add("workspace-add");

        // The update reaches the title through the layout ArchivedRow builds: Border, then a panel
        // whose first child is the title text. Only the title is refreshed; the restore button
        // keeps the id it captured, which is also the row's key.
        archivedViews = new KeyedViews<Guid, ArchivedSession, Border>(entry => entry.Id, ArchivedRow,
            (row, entry) => ((TextBlock)((Panel)((Decorator)row).Child!).Children[0]).Text = entry.Title);
        archived = Forms.Stack(4, Forms.Text("Archived sessions", "label"), archivedRows);

        var addFolder = Forms.Button("Add folder…", "secondary", AddFolderAsync);
        addFolder.HorizontalAlignment = HorizontalAlignment.Left;

        var content = Forms.Stack(12,
            Forms.Field("Name", name),
            Forms.Field("Agent name", agentName),
            appearance,
            Forms.Field("Instructions", instructions),
            Forms.Field("Model", model),
            Forms.Field("File editing", filePermission),
            Forms.Text("Project folder access", "label"),
            Forms.Text("How every session's agents may read the project folder.", "description"),
            directories,
            addFolder,
            Forms.Text("Worktree repositories", "label"),
            repositories,
            workspaceAdd,
            archived);
        Content = content;
    }

    // The state's edit draft for this project, or a fresh seed.
    private ProjectEditorDraft Draft =>
        state.State.Editor is { } draft && draft.ProjectId == project.Id ? draft : initial;

    // The draft's workspace repositories, or the saved ones while the draft has not changed them.
    private ImmutableArray<string> Workspace => Draft.Workspace ?? storedWorkspace;

    // Discovered repositories that no workspace entry names.
    private IReadOnlyList<string> UnlistedRepositories =>
        [.. foundRepositories.Where(found => workspaceEntries.All(entry => entry.Repository != found))];

    // A colour must be empty or in #RRGGBB form.
    private string? ColorError
    {
        get
        {
            var color = Draft.Color;
            // Only the full form passes here; for example "#1a2B3c" is accepted and "#abc" is not.
            // SetColor widens the short form before it reaches the draft.
            if (!string.IsNullOrWhiteSpace(color) && (color.Length != 7 || color[0] != '#' || !color.Skip(1).All(Uri.IsHexDigit)))
            {
                return "Choose a color in #RRGGBB format.";
            }

            return null;
        }
    }

    /// <summary>
    /// Shows the editor in a sheet. The closed hook fires with the edited
    /// <see cref="Taldenix.Agent.Sdk.ProjectUpdate"/> on a save, and with nothing on a cancel or
    /// a dismissal.
    /// </summary>
    public static ProjectEditor Open(
        ModalLayer layer,
        ProjectSidebarState state,
        ISessionsView sessions,
        ISessionCommands commands,
        IFilePicker picker,
        CoreSettings settings,
        AgentReadScope? guard,
        Project project,
        IReadOnlyList<ModelChoice> models,
        Func<ProjectUpdate?, Task> closed)
    {
        var editor = new ProjectEditor(layer, state, sessions, commands, picker, settings, guard, project, models, closed);
        // The save error, Cancel and Save sit together at the foot, Save rightmost.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(editor.saveError);
        buttons.Children.Add(Forms.Button("Cancel", "secondary", editor.CancelAsync));
        buttons.Children.Add(editor.save);
        // Dismissal asks first while the draft differs from the project.
        editor.sheet = new Sheet(
            layer,
            "Project",
            editor,
            scope: new SurfaceScopeContext(ProjectId: project.Id),
            footer: buttons,
            targetName: "project-editor",
            size: DialogSize.Large)
        {
            CanDismiss = editor.GuardDismiss,
            Dismissed = () => editor.closed(null),
        };
        editor.sheet.Show();
        return editor;
    }

    /// <summary>Puts the form away without an answer; the closed hook does not fire.</summary>
    public void Close()
    {
        // The flag is set first so a later confirmed discard or save does nothing.
        answered = true;
        sheet.Answered();
        sheet.Close();
    }

    // Reads the saved workspace repositories once for this editor's life.
    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var repositories = await settings.ReadWorkspaceRepositoriesAsync(project.Id, cancellationToken);
        storedWorkspace = [.. repositories];
    }

    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(state.SubscribeChangesAsync), new(sessions.NavigationChanges.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var draft = Draft;
        var primary = draft.Primary;
        var workspace = Workspace;
        // Checking the workspace touches the volume, so it runs only when the workspace, the
        // primary or the directories changed.
        if (checkedFor is not { } last || last.Workspace != workspace || last.Primary != primary || last.Directories != draft.Directories)
        {
            var requested = new[] { primary }.Concat(draft.Directories).ToList();
            workspaceEntries = WorkspaceRepositories.Read(workspace, requested);
            foundRepositories = WorkspaceRepositories.Discover(requested);
            checkedFor = (workspace, primary, draft.Directories);
        }

        // The granted directories the guard refuses, with the reason for each.
        var refused = guard is null ? (IReadOnlyList<(string Path, string Reason)>)[] : await guard.RefusedAsync(draft.Directories, cancellationToken);
        // A project with no roster shows no archived sessions.
        var archivedSessions = sessions.Navigation.Roster(project.Id)?.Archived ?? [];
        return new(
            draft,
            new(workspaceEntries),
            new([.. archivedSessions.Select(entry => new ArchivedSession(entry.Id, entry.Title))]),
            new([.. refused.Select(item => new Refusal(item.Path, item.Reason))]));
    }

    protected override void Render(Shown? previous, Shown current)
    {
        var draft = current.Draft;

        // The controls move to the draft's values with their change handlers muted.
        syncing = true;
        try
        {
            if (name.Text != draft.Name) name.Text = draft.Name;
            if (agentName.Text != draft.AgentName) agentName.Text = draft.AgentName;
            if (instructions.Text != draft.Instructions) instructions.Text = draft.Instructions;
            ShowModel(draft);
            // Index 0 is "read" and 1 is "read-write", matching the order the options were added
            // in.
            primaryLevel.SelectedIndex = draft.ReadDirectories.Contains(draft.Primary) ? 0 : 1;
            var shownMode = (draft.FilePermission ?? project.FilePermission).ToString();
            if ((filePermission.SelectedItem as ComboBoxItem)?.Tag as string != shownMode)
            {
                // An unknown mode finds no item, gives -1 and clears the selection.
                filePermission.SelectedIndex = filePermission.Items.OfType<ComboBoxItem>().ToList().FindIndex(item => (string?)item.Tag == shownMode);
            }

            // ShowUnlisted rebuilds the repository combo's items. It runs inside the syncing block
            // so that clearing and re-selecting items does not reach the SelectionChanged handler
            // as a user choice. It only runs when the workspace, the primary or the directories
            // moved, which keeps an unrelated edit from resetting the add row.
            if (previous is null || previous.Workspace != current.Workspace || previous.Draft.Primary != draft.Primary || previous.Draft.Directories != draft.Directories)
            {
                ShowUnlisted();
            }
        }
        finally
        {
            syncing = false;
        }

        // This runs outside the syncing block. If setting a picker's Value calls its change
        // callback, Edit receives the draft's own value, finds the draft equal and drops it.
        ShowAppearance(draft);

        primary.Text = draft.Primary;
        primaryRow.Classes.Set("access-read", draft.ReadDirectories.Contains(draft.Primary));

        directoryRows.Apply(directoryList.Children,
            draft.Directories.Select(path => (path, draft.ReadDirectories.Contains(path), current.Refused.FirstOrDefault(item => item.Path == path)?.Reason)).ToArray());

        workspaceViews.Apply(workspaceRows.Children, current.Workspace);
        workspaceNone.IsVisible = current.Workspace.Count == 0;

        archivedViews.Apply(archivedRows.Children, current.Archived);
        archived.IsVisible = current.Archived.Count > 0;

        // Save stays off while the colour is malformed or any granted directory is refused by the
        // guard.
        save.IsEnabled = ColorError is null && current.Refused.Count == 0;
    }

    private void ShowAppearance(ProjectEditorDraft draft)
    {
        // The glyph is rebuilt only when the icon or colour differ from what it was last built
        // for.
        if (shownGlyph != (draft.Icon, draft.Color))
        {
            preview.Child = Glyphs.Project(draft.Icon, draft.Color, 20);
            shownGlyph = (draft.Icon, draft.Color);
        }

        iconPicker.Value = draft.Icon;
        colourPicker.Value = draft.Color;

        var error = ColorError;
        colourError.Text = error;
        colourError.IsVisible = error is not null;
    }

    private void ShowModel(ProjectEditorDraft draft)
    {
        var index = models.ToList().FindIndex(choice => Key(choice) == draft.ModelKey);
        // The first combo entry is "Use the model last chosen", so listed models sit one place
        // later. For example, the third model in the list is index 3. A key that matches no listed
        // model gives -1, which clears the selection so the placeholder below shows instead.
        var shown = draft.ModelKey.Length == 0 ? 0 : index >= 0 ? index + 1 : -1;
        if (model.SelectedIndex != shown)
        {
            model.SelectedIndex = shown;
        }

        // A pinned model that is not in the list shows its route as the placeholder.
        model.PlaceholderText = index >= 0 ? models[index].Label
            : project.DefaultModel is { } pinned && ModelKeys.For(pinned.Route) == draft.ModelKey
                ? pinned.Route.ConnectionId + " · " + pinned.Route.ModelId
                : "Use the model last chosen";
    }

    private Border DirectoryRow((string Path, bool Read, string? Refusal) item)
    {
        var (path, read, refusal) = item;
        var makePrimary = Forms.Button("make primary", "ghost", () => MakePrimary(path), ButtonSize.Small);
        ToolTip.SetTip(makePrimary, "Run this project's sessions here");
        var remove = Forms.Button("×", "ghost", () => Edit(draft => draft with
        {
            Directories = draft.Directories.Remove(path),
            ReadDirectories = draft.ReadDirectories.Remove(path),
        }), ButtonSize.Small);
        ToolTip.SetTip(remove, "Remove");

        // Read or Read/Write for this folder; each render selects the folder's own level.
        var level = Forms.Select([("read", "Read"), ("read-write", "Read/Write")], Draft.ReadDirectories.Contains(path) ? "read" : "read-write",
            value => SetRead(path, value == "read"));

        var rejected = new Badge("rejected", BadgeVariant.Danger);

        var row = Forms.ListRow(Forms.Text(path, "path", "folder"), level, rejected, Forms.Text(string.Empty, "error"), makePrimary, remove);
        ShowDirectoryRow(row, read, refusal);
        return row;
    }

    // Sets the read level of one folder, the primary one included.
    private void SetRead(string path, bool read) => Edit(draft => draft with
    {
        ReadDirectories = read ? draft.ReadDirectories.Add(path) : draft.ReadDirectories.Remove(path),
    });

    /// <summary>
    /// The casts follow the order DirectoryRow builds the row in: 0 path, 1 level, 2 rejected
    /// badge, 3 error line. Reordering that row's children breaks this method.
    /// </summary>
    private void ShowDirectoryRow(Border row, bool read, string? refusal)
    {
        var panel = (Panel)row.Child!;
        syncing = true;
        // The level combo is moved with its handler muted, so showing a folder's level does not
        // write it back as a new edit.
        try { ((ComboBox)panel.Children[1]).SelectedIndex = read ? 0 : 1; }
        finally { syncing = false; }
        row.Classes.Set("access-read", read);
        ((Badge)panel.Children[2]).IsVisible = refusal is not null;
        var error = (TextBlock)panel.Children[3];
        error.Text = refusal is null ? string.Empty : "Cannot be granted: " + refusal + ".";
        error.IsVisible = refusal is not null;
    }

    // One row per workspace entry, with its problem line and a remove button.
    private Border WorkspaceRow(WorkspaceRepository entry)
    {
        var current = entry.Entry;
        var problemLine = Forms.Text(string.Empty, "workspace-problem");
        // The entry text is captured when the row is built. Because rows are keyed by that same
        // text, a row always removes the entry it shows.
        var remove = Forms.Button("×", "ghost", () => Edit(draft => draft with { Workspace = Workspace.Remove(current) }), ButtonSize.Small);
        ToolTip.SetTip(remove, "Remove");
        var inner = Forms.Row(Forms.Text(current, "path"), problemLine, remove);
        var row = new Border { Child = inner };
        row.Classes.Add("list-row");
        ShowWorkspaceRow(row, entry);
        return row;
    }

    private static void ShowWorkspaceRow(Border box, WorkspaceRepository entry)
    {
        // The problem line is the second child of the row WorkspaceRow builds.
        var problemLine = (TextBlock)((Panel)box.Child!).Children[1];
        problemLine.Text = entry.Problem is { } problem ? "Not valid: " + problem : string.Empty;
        problemLine.IsVisible = entry.Problem is not null;
    }

    private Border ArchivedRow(ArchivedSession entry)
    {
        var id = entry.Id;
        var restore = Forms.Button("restore", "ghost", () => commands.RestoreSessionAsync(id), ButtonSize.Small);
        ToolTip.SetTip(restore, "Bring back");
        return Forms.ListRow(Forms.Text(entry.Title, "path"), restore);
    }

    // The add row offers the discovered repositories that no entry names; it hides when there
    // are none.
    private void ShowUnlisted()
    {
        var unlisted = UnlistedRepositories;
        workspaceAdd.IsVisible = unlisted.Count > 0;

        // Rebuild the items and re-select the remembered choice while it is still offered.
        newRepositoryBox.Items.Clear();
        foreach (var found in unlisted)
        {
            newRepositoryBox.Items.Add(new ComboBoxItem { Content = found, Tag = found });
        }
        // A remembered choice that is no longer offered is forgotten. IndexOf then returns -1 and
        // the combo shows no selection.
        if (!unlisted.Contains(newRepository)) newRepository = string.Empty;
        newRepositoryBox.SelectedIndex = unlisted.ToList().IndexOf(newRepository);

        EnableAdd();
    }

    // Add needs an offered repository and a base.
    private void EnableAdd() =>
        addRepository.IsEnabled = UnlistedRepositories.Contains(newRepository) && !string.IsNullOrWhiteSpace(newBase);

    // Moves the state's edit draft through the change; nothing is written while syncing, and a
    // change that leaves the draft equal is dropped.
    private void Edit(Func<ProjectEditorDraft, ProjectEditorDraft> change)
    {
        if (syncing) return;
        var draft = Draft;
        // The change is applied to the latest draft, not to a copy captured when the handler was
        // built.
        var next = change(draft);
        if (next != draft)
        {
            state.ChangeEditor(next);
        }
    }

    // A short #RGB colour expands to #RRGGBB; any other value is kept as given.
    private void SetColor(string value) => Edit(draft => draft with
    {
        Color = value is { Length: 4 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit)
            ? string.Concat("#", string.Concat(value.Skip(1).SelectMany(character => new[] { character, character })))
            : value,
    });

    private Task AddRepository()
    {
        // The button's enabled state can lag a render, so the same condition is checked again
        // here.
        if (!UnlistedRepositories.Contains(newRepository) || string.IsNullOrWhiteSpace(newBase)) return Task.CompletedTask;

        // An entry is the repository and the trimmed base joined by " | ". For example, repo and "
        // origin/dev " give "repo | origin/dev".
        var entry = $"{newRepository} | {newBase.Trim()}";
        // The add fields reset before the edit. The text change also sets newBase back to the
        // default through its handler.
        newRepository = string.Empty;
        newBase = DefaultWorkspaceBase;
        newBaseBox.Text = DefaultWorkspaceBase;
        Edit(draft => draft with { Workspace = Workspace.Add(entry) });
        return Task.CompletedTask;
    }

    private async Task AddFolderAsync()
    {
        var folder = await picker.PickFolderAsync("Let this project's sessions reach a folder");
        // A cancelled pick, the primary itself, or a folder already listed adds nothing. A new
        // folder starts at the Read level.
        if (folder is null || folder == Draft.Primary || Draft.Directories.Contains(folder))
        {
            return;
        }

        Edit(draft => draft with { Directories = draft.Directories.Add(folder), ReadDirectories = draft.ReadDirectories.Add(folder) });
    }

    // The chosen folder becomes the primary; the old primary moves to the head of the list.
    private void MakePrimary(string folder) => Edit(draft => draft with
    {
        Primary = folder,
        Directories = draft.Directories.Remove(folder).Insert(0, draft.Primary),
    });

    private bool GuardDismiss()
    {
        // A clean draft closes at once. Otherwise the sheet stays open, and the discard question
        // closes it only if confirmed.
        if (!Dirty) return true;

        _ = AskDiscardAsync();
        return false;
    }

    // Divergence is by value.
    private bool Dirty
    {
        get
        {
            var draft = Draft;
            // A null FilePermission means the mode is untouched. The directory lists compare in
            // order, so reordering them, for example through make primary, counts as a change.
            return draft.Name != project.Name
                || draft.AgentName != (project.AgentName ?? string.Empty)
                || draft.Icon != project.Icon
                || draft.Color != project.Color
                || draft.Instructions != (project.Instructions ?? string.Empty)
                || draft.Primary != project.WorkingDirectory
                || (draft.FilePermission ?? project.FilePermission) != project.FilePermission
                || draft.ModelKey != (project.DefaultModel is { } selection ? ModelKeys.For(selection.Route) : string.Empty)
                || !draft.Directories.SequenceEqual(project.AdditionalDirectories?.Where(path => path != project.WorkingDirectory) ?? [])
                || !draft.ReadDirectories.SequenceEqual(project.ReadDirectories)
                || !Workspace.SequenceEqual(storedWorkspace);
        }
    }

    private static string Key(ModelChoice choice) => ModelKeys.For(choice.Route);

    private static string FilePermissionLabel(PermissionMode mode) => mode switch
    {
        PermissionMode.ReadOnly => "Read only",
        PermissionMode.ReadWrite => "Workspace",
        _ => "Full access",
    };

    private async Task AskDiscardAsync()
    {
        var confirmed = await ConfirmDialog.AskAsync(layer,
            "Discard project changes?",
            "Your unsaved project changes will be lost.",
            destructive: true);
        // Item1 carries the confirmation; any other answer leaves the editor open with the draft
        // intact.
        if (confirmed.Item1) await AnswerAsync(null);
    }

    /// <summary>
    /// Cancel goes through the same guard as a dismissal, so a dirty draft is never dropped without
    /// asking.
    /// </summary>
    private Task CancelAsync() => GuardDismiss() ? AnswerAsync(null) : Task.CompletedTask;

    private async Task AnswerAsync(ProjectUpdate? update)
    {
        // Once answered, further answers are ignored, so the closed hook sees at most one result
        // from this path.
        if (answered) return;
        answered = true;
        sheet.Answered();
        sheet.Close();
        await closed(update);
    }

    // Only the workspace repositories are saved here; the rest of the draft leaves as a
    // project update.
    private async Task SaveAsync()
    {
        // The workspace is written first. If that write fails, the method returns before
        // answering, so the sheet stays open and no project update is sent.
        if (!Workspace.SequenceEqual(storedWorkspace))
        {
            // A failed save shows in the footer line; the draft stays and the user may retry.
            try
            {
                await settings.SaveWorkspaceRepositoriesAsync(project.Id, Workspace);
                // After a successful write, the stored copy matches, so Dirty and later saves see
                // no workspace change.
                storedWorkspace = Workspace;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.IO.IOException)
            {
                saveError.Text = "The workspace repositories could not be saved: " + exception.Message;
                saveError.IsVisible = true;
                Serilog.Log.Error(exception, "Project editor could not save the workspace repositories of {ProjectId}", project.Id);
                return;
            }
        }

        var draft = Draft;
        // An unchanged key keeps the project's existing selection object. Otherwise the listed
        // model with that key is used. An empty key or a key matching no listed model gives no
        // default.
        var defaultModel = project.DefaultModel is { } current && ModelKeys.For(current.Route) == draft.ModelKey
            ? current
            : models.FirstOrDefault(choice => Key(choice) == draft.ModelKey) is { } chosen
                ? new ModelSelection(chosen.Route)
                : null;
        // A blank name keeps the saved name; any other name is trimmed. Blank instructions become
        // null. The agent name, icon and colour pass as they stand.
        var update = new ProjectUpdate(project.Id, string.IsNullOrWhiteSpace(draft.Name) ? project.Name : draft.Name.Trim(),
                   [.. draft.Directories],
                   string.IsNullOrWhiteSpace(draft.Instructions) ? null : draft.Instructions.Trim(),
                   defaultModel, draft.FilePermission ?? project.FilePermission)
        { WorkingDirectory = draft.Primary, ReadDirectories = [.. draft.ReadDirectories], AgentName = draft.AgentName, Icon = draft.Icon, Color = draft.Color };
        await AnswerAsync(update);
    }
}
