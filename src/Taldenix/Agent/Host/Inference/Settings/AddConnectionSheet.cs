/*
 * A modal sheet lets the user pick a provider from searchable tiles, fill in that provider's
 * settings, and save the result as a new connection. AddAsync builds the sheet, shows the tile
 * page and awaits a completion source that only CloseAsync completes. Choosing a tile opens a
 * draft through the DraftSlot and hosts its settings in an InferenceSettingsEditor. The editor's
 * step and state events redraw the step strip and the footer buttons. Saving runs through the
 * editor, whose commit result either closes the sheet or shows a message, and a dirty draft asks
 * for confirmation before dismissal.
 */
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.UI.Settings;
using Taldenix.Inference.UI.Settings.Avalonia;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Inference.Settings;

// Adding a connection: provider tiles, then one provider at a time through the editor.
public sealed class AddConnectionSheet
{
    // Step labels for a connection and for an engine.
    private static readonly string[] ConnectionStrip = ["Provider", "Connect", "Model"];
    private static readonly string[] EngineStrip = ["Provider", "Model"];

    private readonly ModalLayer layer;
    private readonly ConnectionService service;
    private readonly ITensorEngines engines;
    private readonly SettingsInteractionHost host;
    private readonly Button back;
    private readonly Button add;
    private readonly Sheet sheet;
    /// <summary>
    /// Holds the open draft: ChooseAsync opens one into it, BackToProvidersAsync clears it and
    /// CloseAsync finishes it, so every other method reads the draft through slot.Current.
    /// </summary>
    private readonly DraftSlot slot = new();
    private readonly WrapPanel strip = new() { ItemSpacing = 16, LineSpacing = 6 };
    private readonly ContentControl body = new();
    private readonly TextBlock message =
        Forms.Text(string.Empty, "attach-error");
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller of AddAsync from resuming inline
    /// inside CloseAsync's TrySetResult call.
    /// </summary>
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Null while the tile page is shown, which makes StepShown return early and UpdateFooter hide
    /// both Back and Add.
    /// </summary>
    private InferenceSettingsEditor? editor;
    private Control? nameField;
    /// <summary>
    /// The draft's name when its settings page opened; Dirty compares against it.
    /// </summary>
    private string? initialName;
    /// <summary>
    /// Kept on the instance so going back to the tiles restores the previous filter text.
    /// </summary>
    private string search = string.Empty;
    /// <summary>
    /// Set once by CloseAsync; it stops a second close and stops error messages from appearing
    /// after the sheet has closed.
    /// </summary>
    private bool finished;

    private AddConnectionSheet(
        ShellContext shell,
        ConnectionService service,
        ITensorEngines engines)
    {
        layer = shell.Get<ModalLayer>();
        this.service = service;
        this.engines = engines;
        host = new SettingsInteractionHost(
            shell.Get<Taldenix.Agent.Sdk.IExternalBrowser>(),
            shell.Get<Taldenix.Agent.Sdk.IFolderReveal>(),
            shell.Get<Plugin.IClipboardService>());

        strip.Classes.Add("connection-steps");
        strip.SetValue(AutomationProperties.NameProperty, "Setup steps");
        // Hidden until ShowMessage is given non-null text.
        message.IsVisible = false;

        back = Forms.Button("Back", "ghost", BackToProvidersAsync);
        add = Forms.Button("Add connection", "primary", SaveAsync);
        var footer = new DockPanel();
        DockPanel.SetDock(back, Dock.Left);
        footer.Children.Add(back);
        var end = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        end.Children.Add(Forms.Button("Cancel", "secondary", Cancel));
        end.Children.Add(add);
        footer.Children.Add(end);

        // Every dismissal first asks GuardDismiss, and a completed dismissal runs CloseAsync.
        sheet = new Sheet(
            layer, "Add connection",
            Forms.Stack(16, strip, body, message),
            footer: footer,
            kind: "sheet provider-editor", targetName: "provider-editor")
        {
            CanDismiss = GuardDismiss,
            Dismissed = CloseAsync,
        };
    }

    /// <summary>
    /// Returns only after CloseAsync has run, whether the connection was saved, discarded or
    /// dismissed.
    /// </summary>
    public static async Task AddAsync(ShellContext shell, ConnectionService service, ITensorEngines engines)
    {
        var dialog = new AddConnectionSheet(shell, service, engines);
        dialog.ShowProviders();
        dialog.sheet.Show();
        await dialog.closed.Task;
    }

    // The definition every offered provider contributes: API providers, then engines.
    private IEnumerable<InferenceSetupDefinition> Offered
    {
        get
        {
            // Rebuilt on each read, so every search keystroke queries the service and the engines
            // again; engine kinds that cannot create anything are left out.
            var all = new List<InferenceSetupDefinition>();
            all.AddRange(service.Providers
                .Where(definition => definition.IsGuidedSetupOption)
                .Select(definition => definition.SetupDefinition));
            all.AddRange(from kind in engines.Kinds
                         where kind.IsGuidedSetupOption
                               && kind.SupportsCreate != InferenceSupport.Unsupported
                         select kind);
            return all;
        }
    }

    /// <summary>
    /// Matches by implementation Id alone, so a definition whose Id equals an engine kind's Id
    /// takes the engine path in ChooseAsync.
    /// </summary>
    private bool IsEngine(InferenceSetupDefinition definition)
        => engines.Kinds.Any(kind => kind.Implementation.Id == definition.Implementation.Id);

    // ----- providers -----

    private void ShowProviders()
    {
        editor = null;
        nameField = null;
        // Step index 0 marks "Provider" as current.
        DrawStrip(ConnectionStrip, 0);
        var filter = new TextBox { Text = search, PlaceholderText = "Search providers" };
        filter.SetValue(AutomationProperties.NameProperty, "Search providers");
        var groups = Forms.Stack(16);
        filter.TextChanged += (_, _) =>
        {
            search = filter.Text ?? string.Empty;
            DrawTiles(groups);
        };
        DrawTiles(groups);
        body.Content = Forms.Stack(16, filter, groups);
        UpdateFooter();
    }

    // Matching providers, grouped by their provider group.
    private void DrawTiles(StackPanel groups)
    {
        groups.Children.Clear();
        // An empty search keeps everything; otherwise a case-insensitive substring of either the
        // display name or the description is enough, so "loc" matches a description containing
        // "Local".
        var definitions = Offered
            .Where(definition => search.Length == 0
                || definition.Implementation.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || definition.Description.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Sections follow the enum's value order, and groups with no matching definition get no
        // heading.
        foreach (var group in Enum.GetValues<SetupProviderGroup>())
        {
            var holding = definitions.Where(definition => definition.Group == group).ToArray();
            if (holding.Length == 0) continue;
            var section = Forms.Stack(6, Forms.Heading(ConnectionFields.GroupTitle(group), 3));
            foreach (var definition in holding)
                section.Children.Add(Tile(definition));
            groups.Children.Add(section);
        }
        if (groups.Children.Count == 0)
            groups.Children.Add(Forms.Text("No provider matches your search.", "muted"));
    }

    private Button Tile(InferenceSetupDefinition definition)
    {
        var content = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 };
        content.Children.Add(ConnectionFields.Icon(definition.Icon, 24));
        var copy = Forms.Stack(2,
            Forms.Text(definition.Implementation.DisplayName, "path", "provider"),
            Forms.Text(definition.Description, "muted"));
        Grid.SetColumn(copy, 1);
        content.Children.Add(copy);
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        button.Classes.Add("outline");
        button.SetValue(AutomationProperties.NameProperty, definition.Implementation.DisplayName);
        // The returned task is discarded, so ChooseAsync handles open failures itself.
        button.Click += (_, _) => ChooseAsync(definition);
        return button;
    }

    private async Task ChooseAsync(InferenceSetupDefinition definition)
    {
        ShowMessage(null);
        ConnectionDraft? opened;
        try
        {
            // The slot runs this factory. Engines get their settings from the engine registry,
            // while other providers must match exactly one service provider by Id, because Single
            // throws on none or several.
            opened = await slot.OpenAsync(async () => IsEngine(definition)
                ? ConnectionDraft.Of(await engines.CreateSettingsAsync(definition.Implementation.Id))
                : ConnectionDraft.Of(await service.CreateSettingsAsync(
                    service.Providers.Single(provider => provider.Id == definition.Implementation.Id))));
        }
        catch (Exception ex) when (DraftSlot.OpenFailure(ex))
        {
            Log.Error("Provider settings opening failed {Cause}", ExceptionLogText.Cause(ex));
            if (!finished)
                ShowMessage("Choose the provider again, or choose another. " +
                    "Opening its settings failed " + ExceptionLogText.Cause(ex));
            return;
        }
        // A null result leaves the tile page as it is.
        if (opened is not null) ShowSettings(opened);
    }

    private void ShowSettings(ConnectionDraft draft)
    {
        initialName = draft.Name.Value;
        // The worker limit control appears only for drafts that carry a Connection, inside the
        // editor's extra options.
        Control? more = draft.Connection is null
            ? null
            : ConnectionFields.Workers(draft.Connection.WorkerLimit, UpdateFooter);
        // The editor's own save button, heading and step list are hidden because the sheet's
        // footer and strip stand in for them.
        var created = new InferenceSettingsEditor(draft.Settings, draft.Manager, host)
        {
            ShowSaveButton = false,
            ShowHeading = false,
            ShowActionEffects = false,
            ShowStepList = false,
            MoreOptionsContent = more,
        };
        created.StateChanged += (_, _) => UpdateFooter();
        created.StepChanged += (_, _) => StepShown();
        created.CommitCompleted += (_, result) => _ = CommittedAsync(result);
        editor = created;
        nameField = ConnectionFields.Name(draft.Name, UpdateFooter);

        var heading = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 8 };
        heading.Children.Add(ConnectionFields.Icon(draft.Definition.Icon, 20));
        var definitionTitle = Forms.Heading(draft.Definition.Implementation.DisplayName, 3);
        Grid.SetColumn(definitionTitle, 1);
        heading.Children.Add(definitionTitle);

        var page = Forms.Stack(16, heading, nameField);
        // The token row is added only for engine drafts.
        if (draft.Engine is not null)
            page.Children.Add(new HuggingFaceTokenRow(engines));
        page.Children.Add(created);
        body.Content = page;
        StepShown();
    }

    // Steps render one at a time; moving between them replans the header
    private void StepShown()
    {
        if (editor is not { } shown || slot.Current is not { } draft) return;
        // The offset of one accounts for the Provider step already being done. Editor step 0 of a
        // connection marks "Connect", while editor step 0 of an engine marks "Model".
        DrawStrip(draft.Engine is null ? ConnectionStrip : EngineStrip, shown.CurrentStepIndex + 1);
        if (nameField is not null)
            nameField.IsVisible = shown.CurrentStepIndex == 0;
        UpdateFooter();
    }

    // Marks the current step; past the end, the last one
    private void DrawStrip(string[] labels, int current)
    {
        strip.Children.Clear();
        for (var index = 0; index < labels.Length; index++)
        {
            var label = new TextBlock { Text = $"{index + 1}. {labels[index]}" };
            // With three labels and current 5, index 2 is marked.
            label.Classes.Set("current", index == Math.Min(current, labels.Length - 1));
            strip.Children.Add(label);
        }
    }

    // ----- footer actions -----

    private void UpdateFooter()
    {
        var draft = slot.Current;
        // With 3 steps, index 2 or higher counts as the last step. The ! operators below depend on
        // lastStep being true only when both editor and draft are non-null.
        var lastStep = editor is not null && draft is not null
            && editor.CurrentStepIndex >= draft.Settings.Steps.Count - 1;
        // Back appears only on the first editor step, so later steps navigate inside the editor.
        back.IsVisible = editor is not null && editor.CurrentStepIndex == 0;
        add.IsVisible = lastStep;
        // Add needs the editor's CanSave and valid host fields such as the name and worker limit.
        add.IsEnabled = lastStep && editor!.State.CanSave && !draft!.HostFieldsInvalid;
    }

    private async Task BackToProvidersAsync()
    {
        // The draft is released before the tiles are redrawn, so StepShown and UpdateFooter see no
        // current draft.
        await slot.ClearAsync();
        ShowMessage(null);
        ShowProviders();
    }

    private void ShowMessage(string? text)
    {
        message.Text = text;
        message.IsVisible = text is not null;
    }

    // Commit lives on the editor; success here only answers the sheet.
    private async Task SaveAsync()
    {
        if (editor is not null)
            await editor.SaveAsync();
    }

    private async Task CommittedAsync(SetupCommitResult result)
    {
        // Answered is called before CloseAsync, as in AskDiscardAsync.
        if (result.State == SetupCommitState.Committed)
        {
            sheet.Answered();
            await CloseAsync();
            return;
        }
        // A duplicate-name issue takes precedence; any other non-committed, non-uncertain result
        // shows nothing.
        if (result.Issues?.FirstOrDefault(issue => issue.Code == "duplicate-name") is { } duplicate)
            ShowMessage(duplicate.Message);
        // Save is what creates the connection, so a failed write may have left one behind.
        else if (result.State == SetupCommitState.Uncertain)
            ShowMessage("The save may not have completed. " +
                "Close this dialog and check the connection list.");
    }

    // ----- dismissal -----

    private bool Dirty => slot.Current is { } draft
        && ((editor?.State.HasUnsavedChanges ?? false) || draft.Name.Value != initialName);

    /// <summary>
    /// This is a synchronous predicate, so when the draft is dirty it refuses the dismissal and
    /// starts the confirmation without awaiting it. Closing then happens in AskDiscardAsync.
    /// </summary>
    private bool GuardDismiss()
    {
        if (!Dirty) return true;
        AskDiscardAsync();
        return false;
    }

    private async Task AskDiscardAsync()
    {
        var (discard, _) = await ConfirmDialog.AskAsync(layer,
            "Discard this connection?",
            "The connection is not added and its settings are lost.",
            null, "Discard", true);
        // Keeping the draft leaves the sheet open unchanged.
        if (!discard) return;
        sheet.Answered();
        await CloseAsync();
    }

    /// <summary>
    /// Cancel takes the same dismissal path, so GuardDismiss applies to it too.
    /// </summary>
    private void Cancel() => sheet.RequestDismiss();

    private async Task CloseAsync()
    {
        // CloseAsync can be reached from the Dismissed callback, a commit and a discard, so only
        // the first call finishes the slot and completes AddAsync.
        if (finished) return;
        finished = true;
        await slot.FinishAsync();
        sheet.Close();
        closed.TrySetResult();
    }
}
