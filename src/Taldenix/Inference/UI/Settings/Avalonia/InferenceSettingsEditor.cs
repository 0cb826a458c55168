using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>The settings editor: one step of a settings draft at a time, its fields, its actions and the
/// prompt an action left open, and Save through the draft's manager. Its shared parts, the buttons
/// and tag chips of its field inputs and cards, are static.</summary>
public sealed class InferenceSettingsEditor : UserControl
{
    private readonly InferenceSettings settings;
    private readonly IInferenceSettingsManager manager;
    private readonly IAvaloniaSettingsInteractionHost host;
    private readonly SetupEditorInputState inputs = new();
    private readonly Dictionary<string, SetupFieldInput> fields = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock notice = SetupFieldInput.Text(string.Empty, "inference-settings-notice");
    private readonly List<(Button Button, Func<bool> Enabled)> buttons = [];
    private IReadOnlyList<SetupIssue> issues = [];
    private string shape = string.Empty;
    private long version;
    private int step;
    private bool busy;

    public InferenceSettingsEditor(InferenceSettings settings, IInferenceSettingsManager manager, IAvaloniaSettingsInteractionHost host)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(host);
        this.settings = settings;
        this.manager = manager;
        this.host = host;
        Classes.Add("inference-settings-editor");
        notice.IsVisible = false;
    }

    public bool ShowSaveButton { get; set; } = true;
    public bool ShowHeading { get; set; } = true;
    /// <summary>Whether each action names what it may do (network, billing, downloads...).</summary>
    public bool ShowActionEffects { get; set; } = true;
    public bool ShowStepList { get; set; } = true;
    /// <summary>Content the host adds below the last step's fields.</summary>
    public Control? MoreOptionsContent { get; set; }

    /// <summary>The step shown; setting it moves to that step (clamped to the steps there are).</summary>
    public int CurrentStepIndex
    {
        get => step;
        set
        {
            var index = Math.Clamp(value, 0, Math.Max(0, settings.Steps.Count - 1));
            if (index == step) return;
            step = index;
            Render();
            StepChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public SetupEditorState State => new(!busy && settings.CanSave, settings.HasUnsavedChanges, busy);

    /// <summary>Raised after an edit, an action or a save changed <see cref="State"/>.</summary>
    public event EventHandler? StateChanged;
    public event EventHandler? StepChanged;
    /// <summary>Raised with the outcome of every save the editor ran.</summary>
    public event EventHandler<SetupCommitResult>? CommitCompleted;

    /// <summary>Saves the draft through its manager; the outcome goes to <see cref="CommitCompleted"/>.</summary>
    public async Task SaveAsync()
    {
        if (busy) return;
        SetBusy(true);
        SetupCommitResult result;
        try
        {
            result = await manager.SaveAsync(settings, lifetime.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            result = new SetupCommitResult(SetupCommitState.Failed, Issues: [new SetupIssue("save-failed", exception.Message)]);
        }
        finally
        {
            SetBusy(false);
        }
        issues = result.Issues ?? [];
        Notice(result.State == SetupCommitState.Committed ? null
            : issues.FirstOrDefault(issue => issue.FieldId is null)?.Message ?? "The settings were not saved (" + result.State + ").");
        Refresh();
        CommitCompleted?.Invoke(this, result);
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Render();
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        lifetime.Cancel();
        foreach (var input in fields.Values) input.Release();
        fields.Clear();
    }

    /// <summary>What the current step holds, with whether each of its actions is available (an
    /// action's button and reason are drawn with the step); the tree is rebuilt only when this
    /// changes, so an input keeps its focus while the user types.</summary>
    private string Shape(IReadOnlyList<SetupStep> steps) => string.Join("|", steps.Skip(step).Take(1)
        .SelectMany(current => current.Sections.SelectMany(section => section.Fields)
            .Select(field => field.GetType().Name + ":" + field.Description.Id)
            .Concat(current.ActionIds.Select(id => id + ":" + settings.Actions.FirstOrDefault(action => action.Id == id)?.IsEnabled)))
        .Append(settings.Interaction?.GetType().Name ?? string.Empty).Append(steps.Count + "/" + step));

    private void Render()
    {
        if (lifetime.IsCancellationRequested) return;
        var steps = settings.Steps;
        step = Math.Clamp(step, 0, Math.Max(0, steps.Count - 1));
        shape = Shape(steps);
        buttons.Clear();
        var root = new StackPanel { Spacing = 12 };
        if (ShowHeading) root.Children.Add(SetupFieldInput.Text(settings.Definition.Implementation.DisplayName, "inference-settings-heading"));
        if (ShowStepList && steps.Count > 1)
        {
            var list = new WrapPanel { ItemSpacing = 16 };
            for (var index = 0; index < steps.Count; index++)
                list.Children.Add(SetupFieldInput.Text($"{index + 1}. {steps[index].Title}", index == step ? "current" : null));
            root.Children.Add(list);
        }
        var live = new HashSet<string>(StringComparer.Ordinal);
        if (steps.Count > 0)
        {
            var current = steps[step];
            if (current.Instructions.Length > 0) root.Children.Add(SetupFieldInput.Text(current.Instructions, "inference-settings-help"));
            if (current.HasPlatformInstructions) root.Children.Add(SetupFieldInput.Text(current.PlatformInstructions, "inference-settings-help"));
            foreach (var section in current.Sections)
            {
                var panel = new StackPanel { Spacing = 10 };
                if (section.Title.Length > 0) panel.Children.Add(SetupFieldInput.Text(section.Title, "label"));
                foreach (var field in section.Fields)
                    panel.Children.Add(field is SetupInstallStatusField status
                        ? new SetupInstallStatusCard(status.Status, field.Description.DisplayName, busy, RunAsync, folder => host.RevealFolderAsync(folder, lifetime.Token))
                        : Input(field, live));
                root.Children.Add(panel);
            }
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
            foreach (var action in current.ActionIds.Select(id => settings.Actions.FirstOrDefault(action => action.Id == id)).OfType<SetupActionDescriptor>())
                actions.Children.Add(Action(action));
            if (actions.Children.Count > 0) root.Children.Add(actions);
        }
        if (Interaction(live) is { } prompt) root.Children.Add(prompt);
        // An input of another step is kept (an edit it still delivers applies); one whose field is gone is released.
        live.UnionWith(steps.SelectMany(each => each.Sections).SelectMany(section => section.Fields).Select(field => field.Description.Id));
        foreach (var id in fields.Keys.Where(id => !live.Contains(id)).ToArray()) { fields[id].Release(); fields.Remove(id); }
        (notice.Parent as Panel)?.Children.Remove(notice);
        root.Children.Add(notice);
        if (MoreOptionsContent is { } more && step == steps.Count - 1)
        {
            (more.Parent as Panel)?.Children.Remove(more);
            root.Children.Add(more);
        }
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (step > 0) footer.Children.Add(Command("Back", "ghost", () => { CurrentStepIndex = step - 1; return Task.CompletedTask; }, () => !busy));
        if (step < steps.Count - 1) footer.Children.Add(Command("Next", "outline", () => { CurrentStepIndex = step + 1; return Task.CompletedTask; }, () => !busy));
        if (ShowSaveButton) footer.Children.Add(Command("Save", "primary", SaveAsync, () => State.CanSave));
        if (footer.Children.Count > 0) root.Children.Add(footer);
        Content = root;
        Refresh();
    }

    /// <summary>A field's input, kept across renders by its id so what the user typed stays.</summary>
    private SetupFieldInput Input(SetupField field, HashSet<string> live)
    {
        var id = field.Description.Id;
        live.Add(id);
        if (!fields.TryGetValue(id, out var input))
            fields[id] = input = new SetupFieldInput(field, settings, manager, host, inputs, EditedAsync, field is SetupSecretField);
        (input.Parent as Panel)?.Children.Remove(input);
        input.Update(field, version, issues, busy);
        return input;
    }

    private Control Action(SetupActionDescriptor action)
    {
        var button = Command(action.DisplayName, "outline", () => RunAsync(action), () => !busy && action.IsEnabled);
        if (!(ShowActionEffects && action.SideEffects != SetupSideEffect.None) && action.UnavailableReason is null) return button;
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(button);
        if (ShowActionEffects && action.SideEffects != SetupSideEffect.None) panel.Children.Add(SetupFieldInput.Text(action.SideEffects.ToString(), "inference-settings-help"));
        if (!action.IsEnabled && action.UnavailableReason is { } reason) panel.Children.Add(SetupFieldInput.Text(reason, "inference-settings-help"));
        return panel;
    }

    /// <summary>The prompt an action left open: a device code, a browser sign-in, or a program to install.</summary>
    private Control? Interaction(HashSet<string> live)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Classes.Add("inference-settings-interaction");
        var row = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        switch (settings.Interaction)
        {
            case SetupDeviceAuthorization device:
                panel.Children.Add(SetupFieldInput.Text("Enter this code on the sign-in page: " + device.UserCode));
                Button copy = null!;
                copy = Command("Copy code", "ghost", () => host.CopyToClipboardAsync(copy, device.UserCode), () => true);
                row.Children.Add(copy);
                row.Children.Add(Command("Open sign-in page", "outline", () => host.OpenBrowserAsync(device.VerificationUri, lifetime.Token).AsTask(), () => true));
                row.Children.Add(Action(device.Continue));
                row.Children.Add(Action(device.Cancel));
                break;
            case SetupBrowserAuthorization browser:
                row.Children.Add(Command("Open sign-in page", "outline", () => host.OpenBrowserAsync(browser.AuthorizationUri, lifetime.Token).AsTask(), () => true));
                panel.Children.Add(Input(browser.Callback, live));
                row.Children.Add(Action(browser.Continue));
                row.Children.Add(Action(browser.Cancel));
                break;
            case SetupExternalPrerequisite prerequisite:
                panel.Children.Add(SetupFieldInput.Text(prerequisite.Instructions));
                row.Children.Add(Action(prerequisite.Recheck));
                break;
            default:
                return null;
        }
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>A button of the editor; <paramref name="enabled"/> says when it may be pressed, and a
    /// failure of what it runs shows in the notice line.</summary>
    private Button Command(string label, string variant, Func<Task> click, Func<bool> enabled)
    {
        var button = new Button { Content = label };
        button.Classes.Add(variant);
        button.Click += async (_, _) =>
        {
            try { await click(); }
            catch (Exception exception) when (exception is not OperationCanceledException) { Notice(exception.Message); }
        };
        buttons.Add((button, enabled));
        return button;
    }

    private Task EditedAsync(SetupEditResult result)
    {
        version++;
        issues = settings.Validate().Issues;
        Notice(null);
        Changed();
        return Task.CompletedTask;
    }

    private async Task RunAsync(SetupActionDescriptor action)
    {
        if (busy || !await host.AuthorizeAsync(action.DisplayName, action.SideEffects, lifetime.Token)) return;
        SetBusy(true);
        var progress = new Progress<SetupProgress>(value => Notice(value.Stage + (value.Message is { } message ? ": " + message : string.Empty)));
        SetupActionResult result;
        try
        {
            result = await host.ExecuteAsync(manager, settings, action, progress, lifetime.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            result = new SetupActionResult(SetupActionState.Failed, [new SetupIssue("action-failed", exception.Message)]);
        }
        finally
        {
            SetBusy(false);
        }
        version++;
        issues = result.Issues ?? [];
        Notice(result.Message ?? issues.FirstOrDefault(issue => issue.FieldId is null)?.Message
            ?? (result.State is SetupActionState.Failed or SetupActionState.Unavailable ? action.DisplayName + " did not complete (" + result.State + ")." : null));
        Changed();
    }

    /// <summary>After an edit or an action: the fields are brought up to date in place, or the
    /// step is drawn again when what it holds changed.</summary>
    private void Changed()
    {
        if (Shape(settings.Steps) != shape) Render();
        else
        {
            var byId = settings.Steps.SelectMany(each => each.Sections).SelectMany(section => section.Fields)
                .Append((settings.Interaction as SetupBrowserAuthorization)?.Callback).OfType<SetupField>()
                .GroupBy(field => field.Description.Id).ToDictionary(group => group.Key, group => group.First());
            foreach (var (id, input) in fields)
                if (byId.TryGetValue(id, out var field)) input.Update(field, version, issues, busy);
            Refresh();
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetBusy(bool value)
    {
        busy = value;
        Refresh();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Enables the buttons for the current state; Save only when the draft can be saved.</summary>
    private void Refresh()
    {
        foreach (var (button, enabled) in buttons) button.IsEnabled = enabled();
    }

    private void Notice(string? text)
    {
        notice.Text = text;
        notice.IsVisible = text is not null;
    }

    /// <summary>A button of the given variant class that runs <paramref name="click"/>; it stays
    /// disabled while the action runs, so a second click does not start it twice.</summary>
    public static Button Button(string label, string variant, Func<Task> click)
    {
        var button = new Button { Content = label };
        button.Classes.Add(variant);
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await click(); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>A small tag beside a choice.</summary>
    public static ContentControl Chip(string text)
    {
        var chip = new ContentControl { Content = new TextBlock { Text = text } };
        chip.Classes.Add("inference-settings-chip");
        return chip;
    }
}
