/*
 * Opens a modal sheet for editing one list-valued plugin setting (string, choice or model list) in
 * either the user or a project scope. OpenAsync reads the stored values, copies the list into the
 * `items` working copy and, for model lists, loads the model catalog before building the sheet.
 * Each edit goes through Change, which marks the editor dirty, and is followed by RenderBody,
 * which rebuilds the whole list from `items`. Save writes the list back into the shared values
 * object and persists it, Clear removes the key and persists, and closing with unsaved edits first
 * asks for confirmation.
 */
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Plugins;

public sealed class PluginSettingEditor
{
    private readonly ShellContext shell;
    private readonly SettingDefinition definition;
    private readonly IPluginSettings store;
    /// <summary>
    /// Values object read from the store; Save and Clear change it in place and pass it back to the
    /// store.
    /// </summary>
    private readonly PluginSettingValues values;
    private readonly ContentControl body = new();
    private readonly TextBlock error = Forms.Text(string.Empty, "error");
    private readonly TextBlock modelProblem = Forms.Text(string.Empty, "error");
    /// <summary>
    /// Working copy of the list being edited; nothing reaches the store until Save writes it into
    /// `values`.
    /// </summary>
    private readonly List<string> items = [];
    private Sheet? sheet;
    private Button? save;
    /// <summary>
    /// Pending text or choice for "Add item"; it lives outside the controls so it survives the body
    /// being rebuilt.
    /// </summary>
    private string newItem = string.Empty;
    /// <summary>
    /// Set by Change and never cleared; while it is true, dismissing the sheet asks before
    /// discarding.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Guards Save and Clear against running again while a store call is still pending.
    /// </summary>
    private bool busy;
    private IReadOnlyList<ModelChoice> modelChoices = [];
    private IReadOnlyList<ModelConnection> modelConnections = [];

    private PluginSettingEditor(ShellContext shell, SettingDefinition definition,
        IPluginSettings store, PluginSettingValues values)
    {
        this.shell = shell;
        this.definition = definition;
        this.store = store;
        this.values = values;
    }

    /// <summary>
    /// Empty unless the definition carries choice constraints, so string and model lists get no
    /// labels or options from here.
    /// </summary>
    private IReadOnlyList<SettingChoice> Choices =>
        definition.Constraints as ChoiceConstraints is { } constraint ? constraint.Options : [];

    public static async Task OpenAsync(ShellContext shell, SettingDefinition definition,
        IPluginSettings store, Guid? projectId, bool projectScope)
    {
        // Only list types are accepted; any other setting type raises an ArgumentException.
        if (definition.Type is not (SettingValueType.StringList or SettingValueType.ChoiceList or SettingValueType.ModelList))
            throw new ArgumentException(
                $"Setting '{definition.Key}' is not a list; its row edits it.", nameof(definition));
        if (projectScope && projectId is null) throw new ArgumentException("Project settings require a project.");
        // A project scope needs an id, which the check above enforces before `.Value` is read.
        var context = projectScope ? SettingsContext.ForProject(projectId!.Value) : SettingsContext.User;
        var editor = new PluginSettingEditor(shell, definition, store,
            await store.GetAsync(context));
        editor.Load();
        // Models load before Show so the first render already has the catalog choices and
        // connections.
        if (definition.Type == SettingValueType.ModelList) await editor.LoadModelsAsync();
        editor.Show(projectScope);
    }

    /// <summary>
    /// A missing or null stored value starts the editor with an empty list.
    /// </summary>
    private void Load() => items.AddRange(values.Get<IReadOnlyList<string>>(definition.Key) ?? []);

    private void Show(bool projectScope)
    {
        var content = Forms.Stack(10,
            Forms.Text($"{(projectScope ? "Project value" : "User value")} for {definition.DisplayName}"));
        if (!string.IsNullOrWhiteSpace(definition.ShortDescription))
            content.Children.Add(Forms.Text(definition.ShortDescription));
        content.Children.Add(body);
        // Both message blocks start hidden and appear only when text is set on them.
        modelProblem.IsVisible = false;
        error.IsVisible = false;
        content.Children.Add(modelProblem);
        content.Children.Add(error);
        save = Forms.Button("Save", "primary", SaveAsync);
        StackPanel footer = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(Forms.Button("Clear this value", "destructive", ClearAsync));
        footer.Children.Add(Forms.Button("Cancel", "secondary", () => { sheet?.RequestDismiss(); return Task.CompletedTask; }));
        footer.Children.Add(save);
        sheet = new Sheet(shell.Get<ModalLayer>(), definition.DisplayName, content, null, null, footer,
            "sheet plugin-setting-editor", "plugin-setting-editor", null, DialogSize.Large)
        {
            CanDismiss = () =>
            {
                if (!dirty) return true;
                _ = AskDiscardAsync();
                return false;
            }
        };
        RenderBody();
        sheet.Show();
    }

    private void RenderBody()
    {
        var label = definition.DisplayName;
        if (definition.Type == SettingValueType.ModelList)
        {
            var list = Forms.Stack(8);
            list.Classes.Add("model-setting-list");
            // All pickers are rebuilt from `items` on each render, so positions always match the
            // current list.
            for (var index = 0; index < items.Count; index++)
            {
                // The `for` variable is a single variable shared across iterations, so each
                // closure captures its own copy of the position. Without it, every picker would
                // act on the final index.
                var position = index;
                list.Children.Add(new ModelSettingPicker($"{label} {index + 1}", items[index],
                    modelChoices, modelConnections,
                    value =>
                    {
                        Change(() => items[position] = value);
                        RenderBody();
                    }, LoadModelsAsync, () =>
                    {
                        Change(() => items.RemoveAt(position));
                        RenderBody();
                    }));
            }

            list.Children.Add(Forms.Button("Add model", "secondary", () =>
            {
                // The new slot is an empty string and is not counted as an edit; Save drops blank
                // model entries.
                items.Add(string.Empty);
                RenderBody();
                return Task.CompletedTask;
            }, ButtonSize.Compact));
            body.Content = list;
            return;
        }

        body.Content = ListEditor(label);
    }

    private StackPanel ListEditor(string label)
    {
        // This local shadows the field, so the field is reached through `this.items` in this
        // method.
        var items = Forms.Stack(6);
        items.Classes.Add("setting-list");
        for (var index = 0; index < this.items.Count; index++)
        {
            var position = index;
            var text = Forms.Text(ChoiceLabel(this.items[index]));
            var move = Forms.Row(
                Forms.Button("↑", "secondary", () => MoveAsync(position, -1), ButtonSize.Inline, position > 0),
                Forms.Button("↓", "secondary", () => MoveAsync(position, 1), ButtonSize.Inline, position < this.items.Count - 1),
                Forms.Button("Remove", "destructive", () =>
                {
                    Change(() => this.items.RemoveAt(position));
                    RenderBody();
                    return Task.CompletedTask;
                }, ButtonSize.Inline));
            AutomationProperties.SetName(move.Children[0], "Move item up");
            AutomationProperties.SetName(move.Children[1], "Move item down");
            AutomationProperties.SetName(move.Children[2], "Remove item");
            DockPanel row = new();
            DockPanel.SetDock(move, Dock.Right);
            row.Children.Add(move);
            row.Children.Add(text);
            items.Children.Add(row);
        }

        var add = Forms.Button("Add item", "secondary", () =>
        {
            Add();
            RenderBody();
            return Task.CompletedTask;
        }, ButtonSize.Compact, !string.IsNullOrWhiteSpace(newItem));
        if (definition.Type == SettingValueType.StringList)
        {
            TextBox entry = new() { Text = newItem };
            entry.TextChanged += (_, _) =>
            {
                newItem = entry.Text ?? string.Empty;
                add.IsEnabled = !string.IsNullOrWhiteSpace(newItem);
            };
            items.Children.Add(Forms.Field("New item", entry));
        }
        else
            items.Children.Add(Forms.Field("New item", Forms.Select(
                [.. Choices.Where(option => !this.items.Contains(option.Id, StringComparer.Ordinal))
                    .Select(option => (option.Id, option.DisplayName))], newItem,
                value =>
                {
                    newItem = value;
                    // Any selection enables Add; Add itself still rejects blanks and duplicates.
                    add.IsEnabled = true;
                })));
        items.Children.Add(add);
        return items;
    }

    private async Task LoadModelsAsync()
    {
        var catalog = shell.Services.GetService<IModelCatalog>();
        if (catalog is null)
        {
            ShowModelProblem("The model list is not available.");
            Log.Error("Model setting editor has no model catalog for {PluginId}/{SettingKey}",
                values.Definition.PluginId, definition.Key);
            return;
        }

        try
        {
            // The count before this reload; for example, 0 on the first load, so loading any
            // models triggers a render.
            var shown = modelChoices.Count;
            modelChoices = await catalog.ListAsync();
            modelConnections = await catalog.ListConnectionsAsync();
            ShowModelProblem(null);
            // The pickers are rebuilt only when the number of models changed, as SettingRow does:
            // the reload runs as a picker opens, and a rebuild would close the open list.
            if (modelChoices.Count != shown) RenderBody();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ShowModelProblem($"The model list could not be read: {exception.Message}");
            Log.Error(exception, "Model setting editor could not list models for {PluginId}/{SettingKey}",
                values.Definition.PluginId, definition.Key);
        }
    }

    private void ShowModelProblem(string? problem)
    {
        // Null hides the message, as after a successful load.
        modelProblem.Text = problem;
        modelProblem.IsVisible = problem is not null;
    }

    /// <summary>
    /// Every list edit passes through here so the dirty flag cannot be missed.
    /// </summary>
    private void Change(Action edit) { edit(); dirty = true; }
    /// <summary>
    /// Falls back to the raw id when no option matches, so string list entries show as typed.
    /// </summary>
    private string ChoiceLabel(string id) => Choices.FirstOrDefault(option => option.Id == id)?.DisplayName ?? id;

    private void Add()
    {
        if (string.IsNullOrWhiteSpace(newItem)) return;
        // Duplicates are refused only for choice lists, compared with ordinal comparison; string
        // lists may repeat entries.
        if (definition.Type == SettingValueType.ChoiceList && items.Contains(newItem, StringComparer.Ordinal)) return;
        Change(() => items.Add(newItem));
        // Reset after adding so the next render shows an empty entry and a disabled Add button.
        newItem = string.Empty;
    }

    private Task MoveAsync(int index, int offset)
    {
        var destination = index + offset;
        // An out-of-range destination leaves the list unchanged and does not mark it dirty.
        if (destination < 0 || destination >= items.Count) return Task.CompletedTask;
        // Swaps two neighbours. For example, index 2 with offset -1 gives destination 1, and items
        // 1 and 2 trade places.
        Change(() => (items[index], items[destination]) = (items[destination], items[index]));
        RenderBody();
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        if (busy) return;
        SetBusy(true);
        try
        {
            values.Set<IReadOnlyList<string>>(definition.Key, definition.Type == SettingValueType.ModelList
                ? items.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray()
                : items.ToArray());
            await store.SaveAsync(values);
            // Only a successful save closes the sheet; the listed exception types keep it open
            // with the message shown.
            Finish();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            ShowError(exception.Message);
            Log.Error(exception, "Plugin setting editor could not save {PluginId}/{SettingKey}",
                values.Definition.PluginId, definition.Key);
        }
        finally { SetBusy(false); }
    }

    private async Task ClearAsync()
    {
        if (busy) return;
        SetBusy(true);
        try
        {
            // Removes the key from this scope's values rather than storing an empty list.
            values.Clear(definition.Key);
            await store.SaveAsync(values);
            Finish();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        { ShowError(exception.Message); }
        finally { SetBusy(false); }
    }

    private async Task AskDiscardAsync()
    {
        if ((await ConfirmDialog.AskAsync(shell.Get<ModalLayer>(), "Discard setting changes",
            "Close without saving this value?", null, "Discard", destructive: true, cancelLabel: "Cancel")).Confirmed)
            Finish();
    }

    private void SetBusy(bool value)
    {
        busy = value;
        // `save` is assigned in Show, and this method runs only from the sheet's buttons, after
        // Show.
        save!.IsEnabled = !value;
        // Starting an operation hides any earlier error. On completion the message stays until the
        // next attempt.
        if (value) ShowError(null);
    }

    private void ShowError(string? message) { error.Text = message; error.IsVisible = message is not null; }
    private void Finish() { sheet!.Answered(); sheet.Close(); }
}
