/*
 * Shows a wide sheet for one remote session and lets it be renamed, given a permission mode or
 * model, stopped, archived or deleted, along with its folders, workspace and background workers.
 * ShowAsync reads the project options and the session first, then RunAsync renders the body and
 * starts three unawaited reads that fill the folder, workspace and worker panels when their
 * replies arrive. Render rebuilds the body from the session and the draft fields, so typed text
 * lives in fields rather than in controls. Requests made after opening go through TryAsync, which
 * reports failures in the shared message line. The sheet's result reports whether the session was
 * removed and which worker's transcript was asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// The editor for one session: its title, permission mode and model, the folders it reaches,
/// its workspace, and the background workers it has started.
/// </summary>
internal sealed class RemoteSessionEditor
{
    // The name the folder box uses for the project's stored Primary.
    private const string ProjectPrimary = "";

    private readonly RemoteServices services;
    /// <summary>
    /// Host UI used for the sheet, confirmations and both discard guards.
    /// </summary>
    private readonly IPluginUi ui;
    private readonly RemoteProjectOptions options;
    /// <summary>
    /// Text passed to RemoteModelBox.Unread under each model box when the project options could not
    /// be read; null hides that note.
    /// </summary>
    private readonly string? optionsUnread;
    /// <summary>
    /// Guards the whole sheet, using Dirty, which covers title, folder and worker edits.
    /// </summary>
    private readonly RemoteDiscardGuard guard;

    /// <summary>
    /// Guards only the worker form's Cancel, using WorkerDirty.
    /// </summary>
    private readonly RemoteDiscardGuard workerGuard;

    /// <summary>
    /// Cleared and refilled by every Render.
    /// </summary>
    private readonly StackPanel body = Forms.Stack(12);
    /// <summary>
    /// Built once and re-added by each Render, so their contents survive a rebuild and change only
    /// through ShowAccess, ShowWorkspace and ListWorkersAsync.
    /// </summary>
    private readonly StackPanel access = Forms.Stack(6);
    private readonly StackPanel workspace = Forms.Stack(6);
    private readonly StackPanel workers = Forms.Stack(4);
    /// <summary>
    /// Shared status line; Show sets its text and hides it when given null.
    /// </summary>
    private readonly TextBlock message = Forms.Text(string.Empty, "muted");

    /// <summary>
    /// Replaced by each successful session.change reply.
    /// </summary>
    private RemoteSessionState session;
    /// <summary>
    /// The last folder reply from the server and the baseline for Dirty; null until ReadAccessAsync
    /// succeeds, and SaveAccessAsync does nothing while it is null.
    /// </summary>
    private RemoteSessionAccess? reached;
    /// <summary>
    /// Local folder edits, compared with reached and sent only by SaveAccessAsync.
    /// </summary>
    private List<string> granted = [];
    private List<string> read = [];
    /// <summary>
    /// Empty means the project's Primary; it is sent as null.
    /// </summary>
    private string primary = ProjectPrimary;
    /// <summary>
    /// Set after a delete or archive succeeds and returned in the outcome.
    /// </summary>
    private bool removed;
    /// <summary>
    /// Worker whose Transcript button was pressed; returned in the outcome.
    /// </summary>
    private RemoteWorker? chosenWorker;
    /// <summary>
    /// Null until ShowSheetAsync returns, so early button handlers use the null-conditional call.
    /// </summary>
    private ISheet? sheet;
    /// <summary>
    /// Typed title, kept across rebuilds and compared with session.Title by Dirty.
    /// </summary>
    private string titleDraft;

    // The worker being typed, kept when the editor changes and rebuilds its body.
    private string taskDraft = string.Empty;
    private string nameDraft = string.Empty;
    private string workerModelDraft = string.Empty;
    /// <summary>
    /// Whether WorkerForm shows the fields or just the Add worker button.
    /// </summary>
    private bool workerFormOpen;

    // The model sent last, so clearing the box after choosing one does not send it again.
    private string? modelSent;

    private RemoteSessionEditor(
        RemoteServices services, IPluginUi ui, RemoteProjectOptions options,
        string? optionsUnread, RemoteSessionState session)
    {
        this.services = services;
        this.ui = ui;
        body.Styles.Add(RemoteFolderStyles.Create());
        this.options = options;
        this.optionsUnread = optionsUnread;
        this.session = session;
        titleDraft = session.Title;
        message.IsVisible = false;
        // Its Kept callback clears chosenWorker, so a worker picked for its transcript is dropped
        // from the outcome whenever the guard calls Kept.
        guard = new RemoteDiscardGuard(ui, "session", () => Dirty())
        {
            Kept = () => chosenWorker = null,
        };
        workerGuard = new RemoteDiscardGuard(ui, "worker", () => WorkerDirty());
    }

    private RemoteControl Control => services.Control;

    /// <summary>
    /// Both reads happen before any UI exists and are not wrapped in TryAsync, so their failures
    /// reach the caller instead of the message line.
    /// </summary>
    public static async Task<RemoteSessionOutcome> ShowAsync(
        RemoteServices services, IPluginUi ui, Guid sessionId)
    {
        var (options, unread) = await RemoteProjectEditor.ReadOptionsAsync(services.Control);
        var session = await services.Control.RequestAsync<RemoteSessionState>(
            "session.read", new RemoteSessionRef(sessionId), "session");
        var editor = new RemoteSessionEditor(services, ui, options, unread, session);
        return await editor.RunAsync();
    }

    private async Task<RemoteSessionOutcome> RunAsync()
    {
        // Render must run first so the panels the background reads fill are already in the body.
        Render();
        // Not awaited; each read redraws its own panel when it returns and reports failures
        // through TryAsync.
        _ = ListWorkersAsync();
        _ = ReadAccessAsync();
        _ = ReadWorkspaceAsync();
        var foot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foot.Children.Add(Forms.Button("Close", "primary", () =>
            sheet?.RequestDismiss()));
        // The sheet shows the message line above the body, with a Close button that asks to
        // dismiss; guard.CanDismiss is passed as the dismissal check.
        sheet = await ui.ShowSheetAsync(new SheetRequest(
            "Session",
            Forms.Stack(8, message, body),
            foot,
            null,
            guard.CanDismiss)
        {
            Size = DialogSize.Wide,
        });
        // The guard can only receive the sheet after ShowSheetAsync has returned it.
        guard.Sheet = sheet;
        await sheet.Completion;
        // Completes after Close, a Transcript click, or a successful delete or archive.
        return new RemoteSessionOutcome(removed, chosenWorker);
    }

    /// <summary>
    /// Folder edits count only once reached is loaded. Granted is compared in order but read as a
    /// set: granted [a, b] against a reply of [b, a] is dirty, while read [b, a] against [a, b] is
    /// not. A null reply Primary matches an empty primary.
    /// </summary>
    private bool Dirty() =>
        !string.Equals(titleDraft, session.Title, StringComparison.Ordinal) ||
        reached is not null && (
            !granted.SequenceEqual(reached.Granted, StringComparer.Ordinal) ||
            !string.Equals(primary, reached.Primary ?? ProjectPrimary, StringComparison.Ordinal) ||
            !read.ToHashSet(StringComparer.Ordinal).SetEquals(reached.Read)) ||
        WorkerDirty();

    /// <summary>
    /// Whitespace-only drafts count as untouched.
    /// </summary>
    private bool WorkerDirty() =>
        !string.IsNullOrWhiteSpace(taskDraft) ||
        !string.IsNullOrWhiteSpace(nameDraft) ||
        !string.IsNullOrWhiteSpace(workerModelDraft);

    /// <summary>
    /// New text boxes are seeded from the draft fields, so a rebuild after any change keeps what
    /// was typed.
    /// </summary>
    private void Render()
    {
        body.Children.Clear();

        var title = new TextBox { Text = titleDraft };
        AutomationProperties.SetName(title, "Title");
        title.TextChanged += (_, _) => titleDraft = title.Text ?? string.Empty;

        // Sends only the title slot; ChangeAsync rejects a blank title before sending.
        var rename = Forms.Button("Rename", "secondary", () =>
            ChangeAsync(new RemoteSessionChange(session.Id, titleDraft, null, null)));

        var modes = new List<(string Value, string Label)>();
        modes.AddRange(RemotePermissionModes.All.Select(mode => (mode, RemotePermissionModes.Name(mode))));
        // Choosing a mode sends it at once; nothing waits for a save.
        var mode = Forms.Select(modes, session.Mode,
            chosen => ChangeAsync(new RemoteSessionChange(session.Id, null, chosen, null)));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Enabled from session.Busy as of the last render.
        actions.Children.Add(Forms.Button("Stop", "secondary", StopAsync, enabled: session.Busy));
        actions.Children.Add(Forms.Button("Archive", "secondary", () => RemoveAsync("session.archive")));
        actions.Children.Add(Forms.Button("Delete", "ghost", DeleteAsync));

        body.Children.Add(Forms.Field("Title", Forms.Row(title, rename)));
        body.Children.Add(Forms.Field("Permission mode", mode));
        body.Children.Add(Forms.Field("Model", SessionModel()));
        body.Children.Add(actions);
        body.Children.Add(Forms.Text("Folders", "label"));
        body.Children.Add(access);
        body.Children.Add(Forms.Text("Workspace", "label"));
        body.Children.Add(workspace);
        body.Children.Add(Forms.Text("Background workers", "label"));
        body.Children.Add(workers);
        body.Children.Add(WorkerForm());
    }

    /// <summary>
    /// EnteredModel runs on choosing a listed option, on losing focus and on Enter, so one choice
    /// can trigger it more than once.
    /// </summary>
    private StackPanel SessionModel()
    {
        // Clearing the box after choosing a model must not send the same model again.
        var models = RemoteModelBox.Create(options.Models, session.Model, "Choose a model");
        AutomationProperties.SetName(models, "Model");
        var invalid = Forms.Text("Type a model as connection/provider/model, or choose one from the list.", "error");
        invalid.IsVisible = false;
        void EnteredModel()
        {
            var (valid, route) = RemoteModelBox.Read(models);
            // Does nothing for invalid text, an empty route, or the model the session already has.
            if (!valid || route is null || route == session.Model) return;
            var key = RemoteProjectTools.Key(route);
            // modelSent blocks a repeat only until ChangeAsync clears it after its reply; by then
            // the rebuilt box's session.Model check stops repeats.
            if (key == modelSent) return;
            modelSent = key;
            _ = ChangeAsync(new RemoteSessionChange(session.Id, null, null, route));
        }

        // The error line follows every keystroke, whether or not anything is sent.
        models.TextChanged += (_, _) => invalid.IsVisible = !RemoteModelBox.Read(models).Valid;
        models.SelectionChanged += (_, _) =>
        {
            // Acts only when an actual option is selected, not when the selection clears while
            // typing.
            if (models.SelectedItem is RemoteModelOption) EnteredModel();
        };
        models.LostFocus += (_, _) => EnteredModel();
        // Tunnel routing lets this handler see Enter before the box's own key handling.
        models.AddHandler(InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key == Key.Enter) EnteredModel();
        }, RoutingStrategies.Tunnel);
        var panel = Forms.Stack(4, models, invalid);
        if (optionsUnread is { } unread)
            panel.Children.Add(Forms.Text(RemoteModelBox.Unread(unread), "muted"));
        return panel;
    }

    /// <summary>
    /// Opening the form rebuilds the whole body, so the fields appear in place of the button.
    /// </summary>
    private Control WorkerForm()
    {
        var open = Forms.Button("Add worker", "secondary", () =>
        {
            workerFormOpen = true;
            Render();
        });
        open.HorizontalAlignment = HorizontalAlignment.Left;
        if (!workerFormOpen) return open;

        var task = new TextBox
        {
            Text = taskDraft,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            PlaceholderText = "The worker's task",
        };
        AutomationProperties.SetName(task, "Worker task");
        task.TextChanged += (_, _) => taskDraft = task.Text ?? string.Empty;

        var name = new TextBox { Text = nameDraft, PlaceholderText = "Named after its task" };
        AutomationProperties.SetName(name, "Worker name");
        name.TextChanged += (_, _) => nameDraft = name.Text ?? string.Empty;

        // Seeds the box from the route parsed from the draft, then sets its text directly so a
        // half-typed model survives a rebuild.
        var model = RemoteModelBox.Create(options.Models, RemoteProjectTools.Route(workerModelDraft),
            "The session's model");
        model.Text = workerModelDraft;
        AutomationProperties.SetName(model, "Worker model");
        model.TextChanged += (_, _) => workerModelDraft = model.Text ?? string.Empty;
        var models = Forms.Stack(4, model);
        if (optionsUnread is { } unread)
            models.Children.Add(Forms.Text(RemoteModelBox.Unread(unread), "muted"));

        // Passes the box itself so StartWorkerAsync reads its validity and route from the control.
        var start = Forms.Button("Start worker", "primary", () => StartWorkerAsync(model));
        var cancel = Forms.Button("Cancel", "ghost", async () =>
        {
            // Asks for confirmation only when a worker draft has non-blank text.
            if (!await workerGuard.ConfirmDiscardAsync()) return;
            CloseWorkerForm();
        });
        return Forms.Stack(8,
            Forms.Field("Task", task),
            Forms.Row(Forms.Field("Name", name), Forms.Field("Model", models)),
            Forms.Row(start, cancel));
    }

    /// <summary>
    /// Drafts are cleared before Render, so the rebuilt form is closed and WorkerDirty is false.
    /// </summary>
    private void CloseWorkerForm()
    {
        taskDraft = string.Empty;
        nameDraft = string.Empty;
        workerModelDraft = string.Empty;
        workerFormOpen = false;
        Render();
    }

    /// <summary>
    /// On failure the panel stays empty and no baseline is set.
    /// </summary>
    private async Task ReadAccessAsync()
    {
        var access = await TryAsync(() => Control.RequestAsync<RemoteSessionAccess>(
            "session.access.read", new RemoteSessionRef(session.Id), "session.access"));
        if (access is null) return;
        reached = access;
        // Collection expressions copy the reply's lists, so local edits never change reached.
        granted = [.. access.Granted];
        read = [.. access.Read];
        primary = access.Primary ?? ProjectPrimary;
        ShowAccess();
    }

    /// <summary>
    /// Inherited folders come from the project and offer no Remove; granted folders can be removed
    /// or have their read level changed, and every change stays local until Save folders.
    /// </summary>
    private void ShowAccess()
    {
        this.access.Children.Clear();
        if (reached is null) return;
        if (reached.WorkspacePending)
            this.access.Children.Add(Forms.Text("The session's workspace is being prepared.", "muted"));
        foreach (var folder in reached.Inherited)
        {
            var label = Forms.Text(folder, "path", "folder");
            var translucent = RemoteLayout.FolderLevel(
                folder, label, reached.InheritedRead.Contains(folder), null);
            this.access.Children.Add(RemoteLayout.ListItem<Border>(Forms.ListRow(
                label, translucent,
                new Badge(folder == reached.Inherited[0] ? "Primary · from project" : "from project")), label));
        }

        foreach (var folder in granted.ToList())
        {
            var label = Forms.Text(folder, "path", "folder");
            var kind = RemoteLayout.FolderLevel(
                folder, label, read.Contains(folder),
                isRead =>
                {
                    // Removing first and re-adding only when read keeps each folder in read at
                    // most once.
                    read.Remove(folder);
                    if (isRead) read.Add(folder);
                });
            this.access.Children.Add(RemoteLayout.ListItem<Border>(Forms.ListRow(
                label, kind,
                Forms.Button("Remove", "ghost", () =>
                {
                    granted.Remove(folder);
                    read.Remove(folder);
                    // A primary pointing at the removed folder falls back to the project's
                    // Primary.
                    if (primary == folder) primary = ProjectPrimary;
                    ShowAccess();
                }, size: ButtonSize.Small)), label));
        }

        // The project's Primary comes first with an empty value, followed by inherited and granted
        // folders deduplicated by ordinal comparison.
        var choices = new List<(string Value, string Label)> { (ProjectPrimary, "The project's Primary") };
        choices.AddRange(reached.Inherited.Concat(granted).Distinct(StringComparer.Ordinal)
            .Select(folder => (folder, folder)));
        // Choosing only updates primary; Save folders sends it.
        var chosen = Forms.Select(choices, primary, chosen => primary = chosen);

        // The browser replaces the whole panel; both a pick and a cancel call ShowAccess to
        // restore it.
        var add = Forms.Button("Add folder…", "secondary", () =>
        {
            this.access.Children.Clear();
            this.access.Children.Add(new RemoteFolderBrowser(
                Control, "Let this session reach a folder",
                reached.Inherited.Count > 0 ? reached.Inherited[0] : null,
                chosen =>
                {
                    // An already-reached folder keeps its row; a repeated pick adds nothing.
                    if (!granted.Contains(chosen, StringComparer.Ordinal))
                    {
                        granted.Add(chosen);
                        read.Add(chosen);
                    }
                    ShowAccess();
                },
                ShowAccess));
        });
        this.access.Children.Add(Forms.Field("Primary", chosen));
        this.access.Children.Add(Forms.Row(add,
            Forms.Button("Save folders", "primary", SaveAccessAsync)));
    }

    /// <summary>
    /// Sends reached.Revision, the revision of the last reply, with the edited lists; an empty
    /// primary becomes null. The reply replaces the baseline and the local edits just as a fresh
    /// read does.
    /// </summary>
    private async Task SaveAccessAsync()
    {
        if (reached is null) return;
        var access = await TryAsync(() => Control.RequestAsync<RemoteSessionAccess>(
            "session.access.save", new RemoteSessionAccessSave(
                session.Id, reached.Revision, granted, primary.Length == 0 ? null : primary)
            {
                Read = read.ToArray(),
            },
            "session.access"));
        if (access is null) return;
        reached = access;
        granted = [.. access.Granted];
        read = [.. access.Read];
        primary = access.Primary ?? ProjectPrimary;
        ShowAccess();
        services.Toast("The session's folders are saved.");
    }

    private async Task ReadWorkspaceAsync()
    {
        var read = await TryAsync(() => Control.RequestAsync<RemoteSessionWorkspace>(
            "session.workspace.read", new RemoteSessionRef(session.Id), "session.workspace"));
        if (read is not null) ShowWorkspace(read, null);
    }

    /// <summary>
    /// Redraws the workspace panel from a fresh read, then appends the result of the last workspace
    /// request when one is given.
    /// </summary>
    private void ShowWorkspace(RemoteSessionWorkspace read, RemoteWorkspaceOutcome? outcome)
    {
        workspace.Children.Clear();
        workspace.Children.Add(Forms.Text(read.WorkingDirectory));
        if (!read.MappingComplete)
            workspace.Children.Add(Forms.Text(
                "A repository of the project has no worktree here.", "muted"));
        foreach (var repository in read.Repositories)
            workspace.Children.Add(Forms.Text(
                repository.Name + " · " + (repository.WorktreePath ?? "no worktree here"), "muted"));
        var branch = new TextBox { PlaceholderText = "Branch" };
        AutomationProperties.SetName(branch, "Branch");
        var source = new TextBox { PlaceholderText = "Each repository's base" };
        AutomationProperties.SetName(source, "Base");
        // The empty entry is the workspace; a repository's name isolates just it.
        var repositoryChosen = string.Empty;
        var repositories = new List<(string Value, string Label)>
        {
            (string.Empty, "Every repository: a workspace"),
        };
        repositories.AddRange(read.Repositories.Select(repository => (repository.Name, repository.Name)));
        // Only sets a local that the Create handler captures; each redraw starts it again at the
        // whole workspace.
        var repositoryPick = Forms.Select(repositories, string.Empty, chosen => repositoryChosen = chosen);
        var path = new TextBox { PlaceholderText = "A worktree's or workspace's folder" };
        AutomationProperties.SetName(path, "Path");
        workspace.Children.Add(Forms.Row(
            Forms.Field("Branch", branch),
            Forms.Field("Base", source),
            Forms.Field("Repository", repositoryPick)));
        // Branch text is sent untrimmed and may be empty, while base and repository go through
        // Blank.
        workspace.Children.Add(Forms.Button("Create", "secondary", () =>
            WorkspaceAsync("session.workspace.create", new RemoteWorkspaceCreate(
                session.Id, branch.Text ?? string.Empty, Blank(source.Text), Blank(repositoryChosen)))));

        var move = Forms.Row(Forms.Field("Move to", path));
        var browsing = Forms.Stack(6);
        browsing.IsVisible = false;
        // Opens at the typed path, or at the working directory when the box is blank.
        move.Children.Add(Forms.Button("Browse…", "secondary", () =>
        {
            browsing.Children.Clear();
            browsing.Children.Add(new RemoteFolderBrowser(
                Control, "Choose the folder to move the session to",
                Blank(path.Text) ?? read.WorkingDirectory,
                chosen =>
                {
                    path.Text = chosen;
                    browsing.IsVisible = false;
                    browsing.Children.Clear();
                },
                () =>
                {
                    browsing.IsVisible = false;
                    browsing.Children.Clear();
                }));
            browsing.IsVisible = true;
        }));
        // Sends the raw text of the path box.
        move.Children.Add(Forms.Button("Move here", "secondary", () =>
            WorkspaceAsync("session.workspace.select",
                new RemoteWorkspaceSelect(session.Id, path.Text ?? string.Empty))));
        workspace.Children.Add(move);
        workspace.Children.Add(browsing);

        if (outcome is null) return;
        // An error replaces the result line and any follow-up button.
        if (outcome.Error is { } error)
        {
            workspace.Children.Add(Forms.Text(error, "muted"));
            return;
        }
        // With Workspace "/w/x" and Branch "feat" the line reads "/w/x on feat"; with no workspace
        // only the branch part follows an empty location.
        var location = outcome.Workspace ?? string.Empty;
        workspace.Children.Add(Forms.Text(outcome.Branch is null
            ? location : location + " on " + outcome.Branch));
        if (outcome.Moves)
            workspace.Children.Add(Forms.Text("The session moves there when its turn ends.", "muted"));
        else if (outcome.Workspace is { } created)
            workspace.Children.Add(Forms.Button("Move the session here", "secondary", () =>
                WorkspaceAsync("session.workspace.select", new RemoteWorkspaceSelect(session.Id, created))));
    }

    /// <summary>
    /// Sends the request, then re-reads the workspace so the redraw shows both the new state and
    /// the outcome; if the re-read fails, the old panel stays and the message line shows the error.
    /// </summary>
    private async Task WorkspaceAsync(string type, object request)
    {
        var outcome = await TryAsync(() => Control.RequestAsync<RemoteWorkspaceOutcome>(
            type, request, "session.workspace.outcome"));
        if (outcome is null) return;
        var read = await TryAsync(() => Control.RequestAsync<RemoteSessionWorkspace>(
            "session.workspace.read", new RemoteSessionRef(session.Id), "session.workspace"));
        if (read is not null) ShowWorkspace(read, outcome);
    }

    /// <summary>
    /// "  main " becomes "main"; null, empty or whitespace-only text becomes null.
    /// </summary>
    private static string? Blank(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// A failed read keeps the previous list on screen.
    /// </summary>
    private async Task ListWorkersAsync()
    {
        var list = await TryAsync(() => Control.RequestAsync<RemoteWorkers>(
            "workers.list", new RemoteWorkersList(session.Id), "workers"));
        if (list is null) return;
        workers.Children.Clear();
        foreach (var worker in list.Workers)
        {
            var stop = Forms.Button("Stop", "ghost", async () =>
            {
                // ConfigureAwait(true) resumes on the UI thread before the list is reloaded.
                if (await SendAsync("worker.stop", new RemoteSessionRef(worker.Id)).ConfigureAwait(true))
                    await ListWorkersAsync();
            }, size: ButtonSize.Small,
            enabled: worker.Status is "Starting" or "Working");
            var line = Forms.Stack(2,
                Forms.Text($"{worker.Name} · {worker.Status} · {worker.Model}"),
                Forms.Text(worker.Task, "muted"));
            if (worker.Outcome is { Length: > 0 })
                line.Children.Add(Forms.Text(worker.Outcome, "muted"));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            actions.Children.Add(Forms.Button("Transcript", "ghost",
                () =>
                {
                    // The choice reaches the caller through the outcome once the sheet completes.
                    chosenWorker = worker;
                    sheet?.RequestDismiss();
                }, size: ButtonSize.Small));
            actions.Children.Add(stop);
            workers.Children.Add(RemoteLayout.ListItem<Border>(
                Forms.ListRow(line, actions), line));
        }
        // Shown after an empty loop, so an empty list has a line in place of rows.
        if (list.Workers.Count == 0)
            workers.Children.Add(Forms.Text("This session has started no workers.", "muted"));
    }

    /// <summary>
    /// A blank task or invalid model text stops here with a message. On success the form is cleared
    /// and closed and the list reloaded; on failure the drafts stay.
    /// </summary>
    private async Task StartWorkerAsync(AutoCompleteBox model)
    {
        if (string.IsNullOrWhiteSpace(taskDraft))
        {
            Show("A worker needs a task.");
            return;
        }
        var (valid, route) = RemoteModelBox.Read(model);
        if (!valid)
        {
            Show("Type a model as connection/provider/model, or choose one from the list.");
            return;
        }
        // A blank name is sent as null.
        if (!await SendAsync("worker.start", new RemoteWorkerStart(
            session.Id, taskDraft, Blank(nameDraft), route)).ConfigureAwait(true))
            return;
        CloseWorkerForm();
        await ListWorkersAsync();
    }

    /// <summary>
    /// Only a rename is checked for a blank title. modelSent is cleared after every reply, failed
    /// or not.
    /// </summary>
    private async Task ChangeAsync(RemoteSessionChange change)
    {
        if (change.Title is not null && string.IsNullOrWhiteSpace(change.Title))
        {
            Show("A session needs a title.");
            return;
        }
        var state = await TryAsync(() => Control.RequestAsync<RemoteSessionState>(
            "session.change", change, "session"));
        modelSent = null;
        if (state is null) return;
        session = state;
        // A mode or model change keeps a title that is typed but not yet renamed.
        if (change.Title is not null) titleDraft = state.Title;
        // Render does not refill the folder or workspace panels, but workers are listed again.
        Render();
        _ = ListWorkersAsync();
    }

    private async Task StopAsync()
    {
        // The toast prefers the server's diagnostic, then words chosen by whether the status is
        // Stopped.
        var stopped = await TryAsync(() => Control.RequestAsync<RemoteSessionStopped>(
            "session.stop", new RemoteSessionRef(session.Id), "ok"));
        if (stopped is not null)
            services.Toast(stopped.Diagnostic ?? (stopped.Status == "Stopped"
                ? "The session stopped."
                : "The session is stopping."));
    }

    private async Task DeleteAsync()
    {
        // The extra checkbox appears only when the session was forked from archived history.
        var also = session.ArchivedSource is null
            ? null
            : new CheckBox { Content = $"Also delete the archived history this fork came from: \"{session.ArchivedSource.Title}\"" };
        if (!await ui.ConfirmAsync(new ConfirmationRequest(
            "Delete session",
            $"\"{session.Title}\" and its transcript are removed from that Harness. This cannot be undone.",
            "Delete",
            Destructive: true,
            Details: also))) return;
        // The session is deleted first; removed is set before the history delete, so if that
        // second request fails the sheet stays open while its outcome still reports the removal.
        if (!await SendAsync("session.delete", new RemoteSessionRef(session.Id))) return;
        removed = true;
        if (also?.IsChecked == true && session.ArchivedSource is { } history &&
            !await SendAsync("session.delete", new RemoteSessionRef(history.Id)))
            return;
        sheet?.Complete();
    }

    /// <summary>
    /// Used by Archive, with the request type passed in.
    /// </summary>
    private async Task RemoveAsync(string type)
    {
        if (!await SendAsync(type, new RemoteSessionRef(session.Id))) return;
        removed = true;
        sheet?.Complete();
    }

    /// <summary>
    /// TryAsync needs a class result, so RemoteEmpty.Value stands for a reply that passed
    /// Expect("ok"); a caught failure yields false.
    /// </summary>
    private async Task<bool> SendAsync(string type, object body)
    {
        var reply = await TryAsync(async () =>
        {
            (await Control.SendRequestAsync(type, body)).Expect("ok");
            return RemoteEmpty.Value;
        });
        return reply is not null;
    }

    /// <summary>
    /// Only the four listed exception types are turned into a message and a null result; any other
    /// exception reaches the caller. A success clears the message line.
    /// </summary>
    private async Task<T?> TryAsync<T>(Func<Task<T>> request) where T : class
    {
        try
        {
            var value = await request();
            Show(null);
            return value;
        }
        catch (Exception exception) when (
            exception is RemoteErrorException or RemoteUnavailableException or TimeoutException
                or RelayFrameTooLargeException)
        {
            // Remote errors show their Shown text; the other caught types show their exception
            // message.
            Show(exception is RemoteErrorException error ? error.Shown : exception.Message);
            return null;
        }
    }

    private void Show(string? text)
    {
        message.Text = text ?? string.Empty;
        message.IsVisible = text is not null;
    }
}
