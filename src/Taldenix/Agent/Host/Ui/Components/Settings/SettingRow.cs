/*
 * Shows one plugin setting as a row that holds an editor control, a stored marker, an error
 * message and a reset action. ReadAsync works out which settings level applies from the scope and
 * the selected project, loads the values and packs them into a Shown record. Render applies that
 * record and rebuilds the control only when it would show something different. Controls send edits
 * through CommitAsync, which changes the shared values object, saves it and records any refusal as
 * the row's error. Store changes to this key or its visibility key, and overlay changes, make the
 * row read again.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Ui.Components.Settings.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

public sealed class SettingRow : Watching<SettingRow.Shown>
{
    /// <summary>
    /// Byte-sized integers are edited in megabytes: 1572864 stored bytes divided by 1048576 show as
    /// "1.5".
    /// </summary>
    private const double BytesPerMegabyte = 1024 * 1024;
    private readonly SettingDefinition definition;
    private readonly IPluginSettings store;
    private readonly ShellContext shell;
    private readonly SettingLine line;
    /// <summary>
    /// Loaded by ReadAsync and changed in place by CommitAsync, which then saves this same object.
    /// </summary>
    private PluginSettingValues? values;
    private bool needsProject;
    private string? error;
    /// <summary>
    /// The Current() text that the built control already shows; null forces the next Render to
    /// rebuild it.
    /// </summary>
    private string? controlValue;
    /// <summary>
    /// The context, project need and model count the control was built for; a change in any of them
    /// needs a new control.
    /// </summary>
    private (SettingsContext Context, bool NeedsProject, int ModelCount)? builtFor;
    /// <summary>
    /// Set as soon as a model read starts, so a read that fails or finds no catalog is not tried
    /// again until ReloadModelsAsync clears it.
    /// </summary>
    private bool modelsRead;
    private string? modelsProblem;
    private IReadOnlyList<ModelChoice> modelChoices = [];
    private IReadOnlyList<ModelConnection> modelConnections = [];

    public SettingRow(SettingDefinition definition, IPluginSettings store, ShellContext shell)
    {
        this.definition = definition;
        this.store = store;
        this.shell = shell;
        Name = definition.Key;
        Classes.Add("setting-row");
        AutomationProperties.SetName(this, definition.DisplayName);
        // Reset goes through CommitAsync like any edit, so a refused reset also shows as an error.
        line = new SettingLine(definition, ResetAsync);
        Content = line.View;
    }

    // Visibility depends on the selected project, which lives in overlay state
    // rather than in this panel's own subtree. Re-read whenever that changes.
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new UiChangeSubscription(shell.Overlays.SubscribeChangesAsync)
    ];

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var registration = await store.SubscribeAsync((change, _) =>
        {
            // The VisibleWhen key matters too, because its value decides whether this row is
            // shown.
            if (change.Key == definition.Key || change.Key == definition.VisibleWhen?.Key)
                Refresh();
            return ValueTask.CompletedTask;
        }, cancellationToken);
        // Handing the registration to Own ties the subscription to this row.
        Own(registration);
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var project = shell.Overlays.SettingsProject;
        // A project-scoped setting with no project selected cannot be edited; it shows a prompt
        // and never counts as stored.
        needsProject = definition.Scope == SettingScope.Project && project is null;
        var selected = project is { } id ? SettingsContext.ForProject(id) : SettingsContext.User;
        // User-scoped settings always use the user level. Otherwise the selected project is used,
        // or the user level when no project is selected.
        var context = definition.Scope == SettingScope.User ? SettingsContext.User : selected;
        var read = await store.GetAsync(context, cancellationToken);
        values = read;
        // Visibility can look at a value stored for a different project.
        var active = context == selected ? read : await store.GetAsync(selected, cancellationToken);
        var visible = SettingRules.IsShown(definition, active);
        if (definition.Type == SettingValueType.ModelChoice && !modelsRead)
            await ReadModelsAsync(cancellationToken);
        // A save error takes precedence over a model-list problem when choosing the message to
        // show.
        return new Shown(visible, context, !needsProject && values.IsStored(definition.Key),
            needsProject, error ?? modelsProblem, Current(), modelChoices.Count);
    }

    protected override void Render(Shown previous, Shown current)
    {
        IsVisible = current.Visible;
        var control = (current.Context, current.NeedsProject, current.ModelCount);
        // Rebuilding on every render would replace a control the user is typing in; when a commit
        // has already recorded the new text in controlValue, an equal Value keeps the existing
        // control.
        if (builtFor != control || current.Value != controlValue)
        {
            line.Control = Control();
            controlValue = current.Value;
            builtFor = control;
        }
        line.Show(current.Stored, current.Error);
    }

    private string Current()
    {
        // Comparisons use invariant culture because this text only detects changes and is never
        // shown. Secrets always give empty text, so saving a secret never forces a rebuild.
        if (needsProject || values is null) return string.Empty;
        return definition.Type switch
        {
            SettingValueType.Boolean => values.Get<bool>(definition.Key).ToString(),
            SettingValueType.Integer => values.Get<long>(definition.Key).ToString(CultureInfo.InvariantCulture),
            SettingValueType.Number => values.Get<double>(definition.Key).ToString(CultureInfo.InvariantCulture),
            SettingValueType.StringList or SettingValueType.ChoiceList or SettingValueType.ModelList =>
                string.Join("\n", values.Get<IReadOnlyList<string>>(definition.Key) ?? []),
            SettingValueType.Secret => string.Empty,
            SettingValueType.Structured => values.Get<JsonElement>(definition.Key).GetRawText(),
            _ => values.Get<string>(definition.Key) ?? string.Empty
        };
    }

    private Control Control()
    {
        if (needsProject) return Forms.Text("Choose a project", "settings-note");
        // Values are non-null here because ReadAsync loaded them before the first render.
        var current = values!;
        var key = definition.Key;
        switch (definition.Type)
        {
            case SettingValueType.Boolean:
                var toggle = new ToggleSwitch
                {
                    IsChecked = current.Get<bool>(key),
                    OnContent = null,
                    OffContent = null
                };
                AutomationProperties.SetName(toggle, definition.DisplayName);
                toggle.IsCheckedChanged += (_, _) =>
                    _ = CommitAsync(values => values.Set(key, toggle.IsChecked == true), true);
                return toggle;

            case SettingValueType.Integer:
            case SettingValueType.Number:
                return NumberBox(current);

            case SettingValueType.Choice:
                // Options fall back to an empty list when the constraints are missing or of
                // another kind.
                var options = (definition.Constraints as ChoiceConstraints)?.Options ?? [];
                var select = Forms.Select([.. options.Select(option => (option.Id, option.DisplayName))],
                    current.Get<string>(key), value => _ = CommitAsync(values => values.Set(key, value), true));
                AutomationProperties.SetName(select, definition.DisplayName);
                return select;

            case SettingValueType.StringList:
            case SettingValueType.ChoiceList:
            case SettingValueType.ModelList:
                var count = (current.Get<IReadOnlyList<string>>(key) ?? []).Count;
                // The dialog gets the project of the level that was read, and whether there is
                // one, so it edits the same level.
                var project = current.Context.ProjectId;
                // Two steps, spelled out: the summary shows there is a list and
                // what it holds; Manage is what changes it, in the dialog.
                return Forms.Row(
                    Forms.Text(count == 1 ? "1 item" : $"{count} items", "settings-note"),
                    Forms.Button("Manage", "secondary",
                        () => PluginSettingEditor.OpenAsync(shell, definition, store, project, project.HasValue)));

            case SettingValueType.ModelChoice:
                return new ModelSettingPicker(
                    definition.DisplayName, current.Get<string>(key) ?? string.Empty, modelChoices, modelConnections,
                    value => _ = CommitAsync(values => values.Set(key, value), true),
                    ReloadModelsAsync);

            case SettingValueType.Structured:
                // Its plugin changes it one item at a time; the row shows how many items it holds.
                var held = current.Get<JsonElement>(key);
                // Anything that is not a JSON object, an absent value included, counts as zero
                // items.
                var items = held.ValueKind == JsonValueKind.Object ? held.EnumerateObject().Count() : 0;
                return Forms.Text(items == 1 ? "1 item" : $"{items} items", "settings-note");

            default:
                var box = new TextBox
                {
                    Text = definition.Type == SettingValueType.Secret ? string.Empty : current.Get<string>(key) ?? string.Empty,
                    MinWidth = 240
                };
                AutomationProperties.SetName(box, definition.DisplayName);
                OnCommit(box, entered => _ = CommitAsync(values => values.Set(key, entered), true));
                return box;
        }
    }

    private Control NumberBox(PluginSettingValues current)
    {
        var key = definition.Key;
        var bytes = definition.Unit == SettingUnit.Bytes;
        // Bytes use one decimal place: 1000 bytes shows as "0.0". OnCommit sends nothing unless
        // the text was edited, so merely leaving the box does not store 0.
        var text = definition.Type == SettingValueType.Integer
            ? bytes ? (current.Get<long>(key) / BytesPerMegabyte).ToString("0.0", CultureInfo.CurrentCulture)
                : current.Get<long>(key).ToString(CultureInfo.CurrentCulture)
            : current.Get<double>(key).ToString(CultureInfo.CurrentCulture);
        var box = new TextBox { Text = text, MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Right };
        box.Classes.Add("number-box");
        AutomationProperties.SetName(box, definition.DisplayName);
        OnCommit(box, entered => _ = CommitAsync(values =>
        {
            // Current culture is used for parsing as well as display, so a number shown in the box
            // parses back. Not-a-number and infinity values are refused by IsFinite.
            if (!double.TryParse(entered, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) ||
                !double.IsFinite(number))
                throw new ArgumentException("Enter a number.");
            if (definition.Type == SettingValueType.Number)
            {
                values.Set(key, number);
                return;
            }
            if (bytes)
            {
                // Megabytes are converted back and rounded: entering 2 stores 2097152 bytes, and
                // 0.0000001 rounds to 0.
                values.Set(key, (long)Math.Round(number * BytesPerMegabyte));
                return;
            }
            // Whole numbers only: 3.5 is refused, while 3.0 is stored as 3.
            if (number != Math.Floor(number)) throw new ArgumentException("Enter a whole number.");
            values.Set(key, (long)number);
        }, true));
        var unit = SettingRules.UnitText(definition.Unit);
        if (unit is null) return box;
        var boxed = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        boxed.Children.Add(box);
        boxed.Children.Add(Forms.Text(unit, "setting-unit"));
        return boxed;
    }

    // Enter commits (so there is a keyboard path), and losing focus commits
    // the rest, so neither a key nor a pointer can strand a change that never lands.
    private static void OnCommit(TextBox box, Action<string> commit)
    {
        // This is the last text sent. Flush compares against it, so pressing Enter and then losing
        // focus commits an edit only once.
        var committed = box.Text ?? string.Empty;
        void Flush()
        {
            var entered = box.Text ?? string.Empty;
            if (entered == committed) return;
            committed = entered;
            commit(entered);
        }
        box.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter) return;
            // Marking Enter handled keeps the key from routing on to parent elements.
            args.Handled = true;
            Flush();
        };
        box.LostFocus += (_, _) => Flush();
    }

    private async Task CommitAsync(Action<PluginSettingValues> change, bool fromControl = true)
    {
        // Before the first read there is no values object, and the edit is dropped.
        if (values is not { } current) return;
        try
        {
            change(current);
            // What the control shows now, or the next render would rebuild it
            // and throw away the keystroke that created the change.
            controlValue = fromControl ? Current() : null;
            // The change was already applied to the shared values object, and it stays there even
            // when saving fails.
            await store.SaveAsync(current);
            error = null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or IOException or JsonException)
        {
            // Refused or unwritable: the stored value is still in force, and
            // what failed is a message, never a toast.
            Log.Warning("Settings refused {PluginId}/{SettingKey}: {Message}",
                current.Definition.PluginId, definition.Key, exception.Message);
            error = exception.Message;
            // Clearing controlValue makes the next Render rebuild the control from what was read,
            // so it no longer shows the refused input.
            controlValue = null;
        }
        // Refresh runs on success and on failure, so the stored marker and the message always
        // catch up.
        Refresh();
    }

    // Back to the default, removing any stored entry at the level described.
    private Task ResetAsync() => CommitAsync(values => values.Clear(definition.Key), false);

    // Read once; a failed read says so.
    private async Task ReadModelsAsync(CancellationToken cancellationToken)
    {
        modelsRead = true;
        // Without a catalog service the lists stay empty and no problem is reported.
        if (shell.Services.GetService<IModelCatalog>() is not { } catalog) return;
        try
        {
            modelChoices = await catalog.ListAsync(cancellationToken);
            modelConnections = await catalog.ListConnectionsAsync(cancellationToken);
            modelsProblem = null;
        }
        catch (Exception exception) when (exception is not
            (OperationCanceledException or OutOfMemoryException))
        {
            Log.Error(exception, "The model list for {SettingKey} could not be read", definition.Key);
            modelsProblem = $"The model list could not be read: {exception.Message}";
        }
    }

    private Task ReloadModelsAsync()
    {
        // The next read fetches the lists again. A changed model count makes Render build a new
        // picker.
        modelsRead = false;
        Refresh();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Render compares these fields to decide whether the control must be rebuilt.
    /// </summary>
    public sealed record Shown(bool Visible, SettingsContext Context, bool Stored, bool NeedsProject,
        string? Error, string Value, int ModelCount);
}
