using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>The sheet that adds a project or edits one.</summary>
/// <remarks>
/// A project lives on the Harness, and its folders must exist there. So the editor never
/// takes "a path on this computer": a folder is chosen through the Harness's own listing
/// (see <see cref="RemoteFolderBrowser"/>).
/// </remarks>
internal sealed class RemoteProjectEditor
{
    /// <summary>The Harness's services this editor reads the project through.</summary>
    private readonly RemoteServices services;

    /// <summary>The host's way of drawing the sheet and asking questions.</summary>
    private readonly IPluginUi ui;

    /// <summary>The options the Harness ships for the picker (see <see cref="RemoteProjectOptions"/>).</summary>
    private readonly RemoteProjectOptions options;

    /// <summary>Why the options came from memory, when they could not be read.</summary>
    private readonly string? optionsUnread;

    /// <summary>The project being edited, or <see langword="null"/> when it is new.</summary>
    private readonly RemoteProjectDetail? project;

    /// <summary>The save button, whose availability tracks the draft.</summary>
    private readonly Button save;

    /// <summary>The screen's pending edit, or <see langword="null"/> before one is drawn.</summary>
    private RemoteProjectDraft? draft;

    /// <summary>What confirms leaving with unsaved edits.</summary>
    private readonly RemoteDiscardGuard guard;

    /// <summary>What confirms closing the repository form while an entry is half-written.</summary>
    private readonly RemoteDiscardGuard repositoryGuard;

    /// <summary>The small form that adds a repository.</summary>
    private readonly WrapPanel repositoryForm;

    /// <summary>The button that opens it.</summary>
    private readonly Button openRepository;

    /// <summary>The sheet once shown.</summary>
    private ISheet? sheet;

    /// <summary>What was saved, or <see langword="null"/> when the sheet closed otherwise.</summary>
    private Guid? saved;

    /// <summary>The editor's content.</summary>
    private readonly StackPanel body = Forms.Stack(12);

    /// <summary>The result of the last save.</summary>
    private readonly TextBlock message = Forms.Text(string.Empty, "muted");

    /// <summary>The granted directories.</summary>
    private readonly StackPanel folders = Forms.Stack(4);

    /// <summary>The workspace repository list.</summary>
    private readonly StackPanel repositories = Forms.Stack(4);

    /// <summary>The folder a new repository names, chosen from the project's folders not listed alone.</summary>
    private readonly ComboBox newRepository = new();

    /// <summary>The base ref entry.</summary>
    private readonly TextBox newBase = new() { Text = "origin/dev" };

    /// <summary>Why the project color did not parse; empty while it did.</summary>
    private readonly TextBlock colorError = Forms.Text(string.Empty, "error");

    /// <summary>Why the chosen default model did not parse; hidden while it did.</summary>
    private readonly TextBlock modelError = Forms.Text(
        "Type a model as connection/provider/model, or choose one from the list.", "error");

    /// <summary>Whether the model box parsed against its options.</summary>
    private bool modelValid = true;

    /// <summary>Initializes a new instance of the <see cref="RemoteProjectEditor"/> class.</summary>
    private RemoteProjectEditor(
        RemoteServices services, IPluginUi ui, RemoteProjectOptions options,
        string? optionsUnread, RemoteProjectDetail? project)
    {
        this.services = services;
        this.ui = ui;
        // The folder styles are attached to the body, so they reach both the form and the browser
        // that may replace it.
        this.body.Styles.Add(RemoteFolderStyles.Create());
        this.options = options;
        this.optionsUnread = optionsUnread;
        this.project = project;
        // An existing project can be saved as soon as it is shown. A new one starts disabled and
        // stays so until a folder is chosen and a draft exists.
        this.save = Forms.Button("Save", "primary", SaveAsync, enabled: project is not null);
        this.message.IsVisible = false;
        this.colorError.IsVisible = false;
        this.modelError.IsVisible = false;
        // The guard asks only while a draft exists and is dirty. During the first browse of a new
        // project there is no draft, so the sheet closes without asking.
        this.guard = new RemoteDiscardGuard(ui, "project", () => this.draft is { Dirty: true });
        this.repositoryGuard = new RemoteDiscardGuard(
            ui,
            "repository",
            () => this.newRepository.SelectedItem is not null || (this.newBase.Text ?? string.Empty) != "origin/dev");
        var add = Forms.Button("Add", "primary", this.AddRepositoryAsync);
        var cancel = Forms.Button("Cancel", "ghost", this.CancelRepositoryAsync);
        add.VerticalAlignment = VerticalAlignment.Bottom;
        cancel.VerticalAlignment = VerticalAlignment.Bottom;
        this.repositoryForm = Forms.Row(
            Forms.Field("Repository", this.newRepository),
            Forms.Field("Base", this.newBase),
            add,
            cancel);
        this.repositoryForm.IsVisible = false;
        this.openRepository = Forms.Button("Add repository", "secondary", () =>
        {
            // Opening the form hides its opener, and CloseRepositoryForm reverses both, so exactly
            // one of the two is visible at a time.
            this.repositoryForm.IsVisible = true;
            this.openRepository.IsVisible = false;
        });
        this.openRepository.HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>Gets the control the Harness is reached through.</summary>
    private RemoteControl Control => this.services.Control;

    /// <summary>Shows <paramref name="projectId"/>'s project for editing, or a new one when <see langword="null"/>.</summary>
    /// <returns>The saved project's id, or <see langword="null"/> when it was not saved.</returns>
    /// <param name="services">The Harness's services.</param>
    /// <param name="ui">The host.</param>
    /// <param name="projectId">The project's id, or <see langword="null"/> for a new one.</param>
    public static async Task<Guid?> ShowAsync(
        RemoteServices services, IPluginUi ui, Guid? projectId)
    {
        // The options are read first, and a failure there does not stop the editor, since it falls
        // back to empty options with a reason. The project read is not wrapped, so its failures
        // reach the caller before any sheet is shown.
        var (options, optionsUnread) = await ReadOptionsAsync(services.Control).ConfigureAwait(true);
        var project = projectId is { } id
            ? await services.Control.RequestAsync<RemoteProjectDetail>(
                "project.read", new RemoteProjectRead(id), "project").ConfigureAwait(true)
            : null;
        var editor = new RemoteProjectEditor(services, ui, options, optionsUnread, project);
        return await editor.RunAsync().ConfigureAwait(true);
    }

    /// <summary>Reads what the Harness ships for the picker, or an empty set (with why) when it is unreachable or cannot be read.</summary>
    /// <returns>The options and, when they could not be read, why.</returns>
    /// <param name="control">The control to read them through.</param>
    internal static async Task<(RemoteProjectOptions Options, string? Unread)> ReadOptionsAsync(RemoteControl control)
    {
        try
        {
            var options = await control.RequestAsync<RemoteProjectOptions>(
                "project.options", RemoteEmpty.Value, "project.options").ConfigureAwait(true);
            return (options, null);
        }
        catch (Exception exception)
            when (exception is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            var empty = new RemoteProjectOptions(Array.Empty<RemoteProjectIcon>(), Array.Empty<RemoteModelOption>());
            // A Harness error carries its own text meant for display, so that text is preferred
            // over the exception's message. The same choice is made wherever a result line is
            // shown.
            return (empty, exception is RemoteErrorException shown ? shown.Shown : exception.Message);
        }
    }

    /// <summary>Shows the sheet and waits for it to close.</summary>
    /// <returns>The saved project's id, or <see langword="null"/> when it was not saved.</returns>
    private async Task<Guid?> RunAsync()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (this.project is not null)
        {
            // Delete is offered only for a project that already exists. A new one has nothing on
            // the Harness to remove.
            actions.Children.Add(Forms.Button("Delete project", "ghost", this.DeleteAsync));
        }

        // Cancel asks for a dismissal instead of completing the sheet, so it passes through the
        // guard's CanDismiss check like any other close.
        actions.Children.Add(Forms.Button("Cancel", "secondary", () => this.sheet?.RequestDismiss()));
        actions.Children.Add(this.save);
        if (this.project is { } existing)
        {
            this.Edit(new RemoteProjectDraft(existing));
        }
        else
        {
            // A new project has no draft until its primary folder is chosen on the Harness, so the
            // sheet opens on the browser. The draft is built from the chosen folder.
            this.Browse(
                "Choose the project's folder on that Harness",
                null,
                folder => this.Edit(new RemoteProjectDraft(folder)));
        }

        this.sheet = await this.ui.ShowSheetAsync(new SheetRequest(
            this.project is null ? "Add project" : "Project",
            Forms.Stack(8, this.message, this.body),
            actions,
            CanDismiss: this.guard.CanDismiss) { Size = DialogSize.Wide }).ConfigureAwait(true);
        // The guard is given the sheet only after ShowSheetAsync returns, because the sheet does
        // not exist before then.
        this.guard.Sheet = this.sheet;
        // The sheet completes through Save, Delete or a dismissal. Only Save sets saved, so every
        // other way of closing returns null.
        await this.sheet.Completion.ConfigureAwait(true);
        return this.saved;
    }

    /// <summary>Draws the editor over <paramref name="edited"/>.</summary>
    private void Edit(RemoteProjectDraft edited)
    {
        this.draft = edited;
        this.body.Children.Clear();

        // The error captions are reused on every redraw, so they leave their old parents first.
        if (this.modelError.Parent is Panel oldParent)
        {
            _ = oldParent.Children.Remove(this.modelError);
        }

        if (this.colorError.Parent is Panel oldColorParent)
        {
            _ = oldColorParent.Children.Remove(this.colorError);
        }

        var name = new TextBox { Text = edited.Name };
        name.TextChanged += (_, _) => edited.Name = name.Text ?? string.Empty;
        var agent = new TextBox { Text = edited.AgentName, PlaceholderText = "Taldenix" };
        agent.TextChanged += (_, _) => edited.AgentName = agent.Text ?? string.Empty;
        var instructions = new TextBox
        {
            Text = edited.Instructions,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            PlaceholderText = "Standing instructions every session in this project starts with.",
        };
        instructions.TextChanged += (_, _) => edited.Instructions = instructions.Text ?? string.Empty;
        var icon = new IconPicker(ProjectIcons.Catalog, edited.Icon, chosen => edited.Icon = chosen);
        var color = new ColorPicker(edited.Color, ProjectIcons.Presets, chosen =>
        {
            // A three-character shorthand colour is widened to six digits before it is stored, so
            // "#abc" becomes "#aabbcc". Only a length of exactly 4 with a leading '#' is widened.
            // Any other value, including null, is stored as chosen, and the draft's ColorProblem
            // decides whether it is valid.
            edited.Color = chosen is { Length: 4 } && chosen[0] == '#'
                ? "#" + string.Concat(chosen.Skip(1).SelectMany(digit => new[] { digit, digit }))
                : chosen;
            this.ShowColor();
        });
        var reset = Forms.Button("Reset appearance", "ghost", () =>
        {
            edited.Icon = null;
            edited.Color = null;
            icon.Value = null;
            color.Value = null;
            this.ShowColor();
        });
        var models = RemoteModelBox.Create(this.options.Models, edited.DefaultModel, "Use the model last chosen");
        AutomationProperties.SetName(models, "Default model");
        // Every redraw builds a new model box filled from the draft's stored model, so the flag is
        // reset to match it. Without the reset, an earlier invalid entry would keep save blocked.
        this.modelValid = true;
        models.TextChanged += (_, _) =>
        {
            var (valid, route) = RemoteModelBox.Read(models);
            this.modelValid = valid;
            if (valid)
            {
                // Invalid text leaves the last valid route in the draft. Saving is blocked through
                // modelValid, not by clearing the route.
                edited.DefaultModel = route;
            }

            this.modelError.IsVisible = !valid;
            this.EnableSave();
        };
        var modelLine = Forms.Stack(4, models, this.modelError);
        if (this.optionsUnread is { } unread)
        {
            modelLine.Children.Add(Forms.Text(RemoteModelBox.Unread(unread), "muted"));
        }

        var permissions = Forms.Select(
            [.. RemotePermissionModes.All.Select(mode => (mode, RemotePermissionModes.Name(mode)))],
            edited.FilePermission,
            mode => edited.FilePermission = mode);
        var addFolder = Forms.Button("Add folder…", "secondary", () => this.Browse(
            "Let this project's sessions reach a folder",
            edited.Primary,
            chosen =>
            {
                edited.AddFolder(chosen);
                // Both choosing and cancelling redraw the editor, because the browser has replaced
                // the body and only Edit puts the form back.
                this.Edit(edited);
            },
            () => this.Edit(edited)));
        addFolder.HorizontalAlignment = HorizontalAlignment.Left;
        this.body.Children.Add(Forms.Field("Name", name));
        this.body.Children.Add(Forms.Field("Agent name", agent));
        this.body.Children.Add(Forms.Row(
            Forms.Field("Project icon", icon),
            Forms.Stack(4, Forms.Field("Project color", color), this.colorError),
            reset));
        this.body.Children.Add(Forms.Field("Instructions", instructions));
        this.body.Children.Add(Forms.Field("Default model", modelLine));
        this.body.Children.Add(Forms.Field("Project file access", permissions));
        this.body.Children.Add(Forms.Text("Granted directories", "label"));
        this.body.Children.Add(this.folders);
        this.body.Children.Add(addFolder);
        this.body.Children.Add(Forms.Text("Workspace repositories", "label"));
        this.body.Children.Add(this.repositories);
        this.body.Children.Add(this.openRepository);
        this.body.Children.Add(this.repositoryForm);

        // The transcripts a project leaves behind can be brought back from here (see RestoreAsync).
        if (this.project is { ArchivedSessions: { Count: > 0 } })
        {
            this.body.Children.Add(Forms.Text("Archived sessions", "label"));
            foreach (var session in this.project.ArchivedSessions)
            {
                var caption = Forms.Text(session.Title, "path");
                this.body.Children.Add(RemoteLayout.ListItem(
                    Forms.ListRow(
                        caption,
                        Forms.Button("restore", "ghost", () => this.RestoreAsync(session), ButtonSize.Small)),
                    caption));
            }
        }

        this.ShowFolders();
        this.ShowColor();
        // The repository check is started without waiting, so the form shows at once. Its results
        // are dropped if another draft takes over first.
        _ = this.CheckAsync();
    }

    /// <summary>Redraws the granted directories into the list.</summary>
    private void ShowFolders()
    {
        if (this.draft is not { } edited)
        {
            return;
        }

        this.folders.Children.Clear();
        Control Level(string path, TextBlock shown) => RemoteLayout.FolderLevel(path, shown, edited.ReadDirectories.Contains(path), read =>
        {
            // The path is removed first and added back only when reading is granted. After this,
            // the set holds the path exactly when read is true, whatever state it was in before.
            _ = edited.ReadDirectories.Remove(path);
            if (read)
            {
                edited.ReadDirectories.Add(path);
            }
        });

        var primary = Forms.Text(edited.Primary, "path", "folder");
        this.folders.Children.Add(RemoteLayout.ListItem(
            Forms.ListRow(primary, Level(edited.Primary, primary), new Badge("Primary", BadgeVariant.Secondary)),
            primary));
        foreach (var path in edited.Directories)
        {
            var makePrimary = Forms.Button("make primary", "ghost", () =>
            {
                edited.MakePrimary(path);
                this.ShowFolders();
                // A change of primary or of the folder list changes which folders are unlisted and
                // how repositories check, so the check runs again.
                _ = this.CheckAsync();
            }, ButtonSize.Small);
            ToolTip.SetTip(makePrimary, "Run this project's sessions here");
            var remove = Forms.Button("×", "ghost", () =>
            {
                _ = edited.Directories.Remove(path);
                _ = edited.ReadDirectories.Remove(path);
                this.ShowFolders();
                _ = this.CheckAsync();
            }, ButtonSize.Small);
            ToolTip.SetTip(remove, "Remove");
            var shown = Forms.Text(path, "path", "folder");
            this.folders.Children.Add(RemoteLayout.ListItem(
                Forms.ListRow(shown, Level(path, shown), makePrimary, remove),
                shown));
        }
    }

    /// <summary>Checks the draft's explicit repositories, splitting the rejections into rows.</summary>
    private async Task CheckAsync()
    {
        if (this.draft is not { } edited)
        {
            return;
        }

        try
        {
            var result = await this.Control.RequestAsync<RemoteProjectChecked>(
                "project.check", edited.ToCheck(), "project.check").ConfigureAwait(true);
            edited.Checked = result.WorkspaceRepositories;
            this.Show(null);
        }
        catch (Exception exception)
            when (exception is RemoteErrorException or RemoteUnavailableException
                or TimeoutException or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException)
        {
            this.Show(exception is RemoteErrorException shown ? shown.Shown : exception.Message);
        }

        // The check awaited the Harness, and while it did, a redraw or a folder browse may have
        // put a new draft in place. The rows below belong to the draft that started this check, so
        // they are drawn only while it is still current. Without this, a slow reply could
        // overwrite the list of a newer draft.
        if (!ReferenceEquals(this.draft, edited))
        {
            return; // an edit or a browse superseded this check
        }

        this.repositories.Children.Clear();
        foreach (var repository in edited.Checked)
        {
            var written = repository.Entry;
            var remove = Forms.Button("×", "ghost", () =>
            {
                // The entry is removed by its written text, and the check then redraws the list
                // and the choices for a new repository.
                _ = edited.WorkspaceRepositories.Remove(written);
                _ = this.CheckAsync();
            }, ButtonSize.Small);
            ToolTip.SetTip(remove, "Remove");
            var problem = Forms.Text(
                repository.Problem is { } why ? "Not valid: " + why : string.Empty,
                "workspace-problem");
            problem.IsVisible = repository.Problem is not null;
            var caption = Forms.Text(written, "path");
            this.repositories.Children.Add(RemoteLayout.ListItem(
                Forms.ListRow(caption, problem, remove),
                caption));
        }

        // An empty list shows a line explaining what the empty case means, instead of showing
        // nothing.
        if (edited.Checked.Count == 0)
        {
            this.repositories.Children.Add(Forms.Text(
                "No repositories: a worktree is a single worktree of the Primary folder.", "paths-none"));
        }

        // The folders not yet listed alone are the ones a new repository can name.
        this.newRepository.Items.Clear();
        foreach (var folder in edited.UnlistedFolders)
        {
            this.newRepository.Items.Add(new ComboBoxItem { Content = folder, Tag = folder });
        }

        this.EnableSave();
    }

    /// <summary>Adds the repository form's pair, then checks it.</summary>
    private async Task AddRepositoryAsync()
    {
        // When the draft refuses the pair, AddRepository returns false and the form stays open
        // with the entry unchanged.
        if (this.draft is { } edited
            && this.newRepository.SelectedItem is ComboBoxItem { Tag: string folder }
            && edited.AddRepository(folder, this.newBase.Text ?? string.Empty))
        {
            this.CloseRepositoryForm();
            await this.CheckAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Closes the repository form after asking when an entry is half-written.</summary>
    private async Task CancelRepositoryAsync()
    {
        if (await this.repositoryGuard.ConfirmDiscardAsync().ConfigureAwait(true))
        {
            this.CloseRepositoryForm();
        }
    }

    /// <summary>Closes the repository form without asking.</summary>
    private void CloseRepositoryForm()
    {
        // The form is put back to its defaults, so the repository guard sees it as clean the next
        // time it opens.
        this.newRepository.SelectedItem = null;
        this.newBase.Text = "origin/dev";
        this.repositoryForm.IsVisible = false;
        this.openRepository.IsVisible = true;
    }

    /// <summary>Shows why the project color is not valid, and blocks saving.</summary>
    private void ShowColor()
    {
        var problem = this.draft?.ColorProblem;
        this.colorError.Text = problem ?? string.Empty;
        this.colorError.IsVisible = problem is not null;
        this.EnableSave();
    }

    /// <summary>Enables save only when the visible edit has no local problem.</summary>
    private void EnableSave() => this.save.IsEnabled = this.draft is { ColorProblem: null } && this.modelValid;

    /// <summary>Puts the folder browser in the body until a folder is chosen or cancelled.</summary>
    private void Browse(string heading, string? start, Action<string> chosen, Action? cancelled = null)
    {
        // The body is about to hold the browser instead of the form, so nothing valid can be
        // saved. Save is enabled again only through EnableSave, which Edit reaches through
        // ShowColor and CheckAsync once a folder is chosen or the browse is cancelled.
        this.save.IsEnabled = false; // editing resumes after the choice (Edit re-runs CheckAsync)
        this.body.Children.Clear();
        this.body.Children.Add(new RemoteFolderBrowser(this.Control, heading, start, chosen, cancelled));
    }

    /// <summary>Restores one archived session.</summary>
    private async Task RestoreAsync(RemoteArchivedSession session)
    {
        // A toast appears only when the Harness accepts the restore. A refusal is shown on the
        // result line by ChangeAsync instead.
        if (await this.ChangeAsync("session.restore", new RemoteSessionRef(session.Id)).ConfigureAwait(true))
        {
            this.services.Toast(session.Title + " is back in the project's sessions.");
        }
    }

    /// <summary>Saves the draft, then closes.</summary>
    private async Task SaveAsync()
    {
        // The same local checks that disable the button are repeated here, so a save started any
        // other way cannot send a draft with a bad colour or model.
        if (this.draft is not { } edited || edited.ColorProblem is not null || !this.modelValid)
        {
            return;
        }

        try
        {
            var detail = await this.Control.RequestAsync<RemoteProjectDetail>(
                edited.ProjectId is null ? "project.add" : "project.update",
                edited.ToEdit(),
                "project").ConfigureAwait(true);
            // The id is stored before the sheet completes, because RunAsync returns this field as
            // soon as Completion finishes.
            this.saved = detail.Id;
            this.services.Toast(detail.Name + " is saved.");
            this.sheet?.Complete();
        }
        catch (Exception exception)
            when (exception is RemoteErrorException or RemoteUnavailableException
                or TimeoutException or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException)
        {
            this.Show(exception is RemoteErrorException shown ? shown.Shown : exception.Message);
        }
    }

    /// <summary>Asks about the project, then deletes it.</summary>
    private async Task DeleteAsync()
    {
        if (this.project is not { } doomed)
        {
            return;
        }

        var transcripts = new CheckBox { Content = "Also delete its stored transcripts" };
        if (!await this.ui.ConfirmAsync(new ConfirmationRequest(
            "Delete project",
            "\"" + doomed.Name + "\" is put away on that Harness and its running sessions stop. Its transcripts are kept. The folder on disk is untouched.",
            "Delete",
            Destructive: true,
            Details: transcripts)).ConfigureAwait(true))
        {
            return;
        }

        if (!await this.ChangeAsync(
            "project.remove",
            new RemoteProjectRemove(doomed.Id, DeleteTranscripts: transcripts.IsChecked.GetValueOrDefault()))
            .ConfigureAwait(true))
        {
            return;
        }

        this.services.Toast(doomed.Name + " is deleted.");
        // The sheet completes without setting saved, so the caller receives null after a delete.
        this.sheet?.Complete();
    }

    /// <summary>Sends one project change, shows the result, and reports success.</summary>
    /// <returns>Whether the change was accepted.</returns>
    private async Task<bool> ChangeAsync(string type, object body)
    {
        try
        {
            (await this.Control.SendRequestAsync(type, body).ConfigureAwait(true)).Expect("ok");
            this.Show(null);
            return true;
        }
        catch (Exception exception)
            when (exception is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            this.Show(exception is RemoteErrorException shown ? shown.Shown : exception.Message);
            return false;
        }
    }

    /// <summary>Shows a result line, or hides the line for <see langword="null"/>.</summary>
    private void Show(string? text)
    {
        // A null text both clears the line and hides it, so a later success removes an earlier
        // error.
        this.message.Text = text ?? string.Empty;
        this.message.IsVisible = text is not null;
    }
}
