/*
 * A control that edits one setup field. The owner calls Update on each editor change, which swaps
 * in the new field, version and issues, reseeds the text from the field unless a user edit is
 * pending, renders, and reloads choices when the version changes or the field becomes available
 * again. Text, the pending flag, issues and secret text live in the shared SetupEditorInputState
 * under the field id, so they outlive any single control. Edits run through the Set methods into
 * ApplyAsync and then the edited callback. Release cancels outstanding work and releases child
 * inputs.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.UI.Settings.Avalonia;

public sealed partial class SetupFieldInput : UserControl
{
    /// <summary>
    /// Cancelled by Release; choice loads link their tokens to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly IAvaloniaSettingsInteractionHost host;
    private readonly IInferenceSettingsManager manager;
    private readonly InferenceSettings settings;
    private readonly SetupEditorInputState inputs;
    private readonly Func<SetupEditResult, Task> edited;
    /// <summary>
    /// Invoked after a choice is applied without a pending error.
    /// </summary>
    private readonly Func<SetupFieldInput, Task>? chosen;
    /// <summary>
    /// When true, Update seeds the text from the field only once and never overwrites it
    /// afterwards.
    /// </summary>
    private readonly bool sensitiveInput;
    private readonly TextBlock error = Text(string.Empty, "inference-settings-field-error");
    private readonly ContentControl body = new();
    /// <summary>
    /// Child inputs of a repeatable group, keyed "rowId/fieldId".
    /// </summary>
    private readonly Dictionary<string, SetupFieldInput> children = new(StringComparer.Ordinal);
    private SetupField field;
    private IReadOnlyList<SetupIssue> issues = Array.Empty<SetupIssue>();
    private List<SetupChoice> choices = [];
    /// <summary>
    /// requestedVersion and loadedVersion use -1 for "none yet", so the first Update always starts
    /// a load and Load more stays off until a page completes.
    /// </summary>
    private long editVersion, requestedVersion = -1, loadedVersion = -1;
    /// <summary>
    /// syncing is true while Render writes to controls, and every change handler checks it.
    /// </summary>
    private bool disabled, syncing, picking, disposed;
    private TextBox? text, search, secret, manualChoice;
    private SetupNumberInput<long>? integer;
    private SetupNumberInput<decimal>? number;
    private CheckBox? boolean;
    private ComboBox? fixedChoices;
    private AutoCompleteBox? openChoices;
    private StackPanel? choiceActions;
    private WrapPanel? packCards;
    private TextBlock? choiceStatus, secretState;
    private Button? browse, replace;
    private string? continuation;
    private bool loading, wasUnavailable;
    private string? choiceIssue;
    private CancellationTokenSource? choiceCancellation;
    /// <summary>
    /// Incremented for each choice load; only the load holding the latest number may change shared
    /// state.
    /// </summary>
    private long choiceGeneration;

    internal SetupFieldInput(SetupField field, InferenceSettings settings, IInferenceSettingsManager manager,
        IAvaloniaSettingsInteractionHost host, SetupEditorInputState inputs, Func<SetupEditResult, Task> edited,
        bool sensitiveInput = false, Func<SetupFieldInput, Task>? chosen = null)
    {
        this.field = field; this.settings = settings; this.manager = manager; this.host = host; this.inputs = inputs;
        this.edited = edited; this.chosen = chosen; this.sensitiveInput = sensitiveInput;
        error.IsVisible = false;
        Classes.Add("inference-settings-field");
        Content = Build();
    }

    public SetupField Field => this.field;
    private SetupEditorInputState.Input Input => inputs.Get(this.field.Description.Id);
    /// <summary>
    /// Setting Value marks the input pending, so Update won't overwrite it from the field.
    /// </summary>
    private string Value { get => Input.Text; set { Input.Text = value; Input.Pending = true; } }
    private bool Unavailable => disabled || this.field.Description.IsReadOnly || !this.field.Description.IsEnabled || !this.field.Description.IsVisible;
    /// <summary>
    /// The input's own errors take precedence; otherwise the first error reported by the editor for
    /// this field id is used.
    /// </summary>
    private string? FieldError => Input.Issues.FirstOrDefault(issue => issue.Severity is SetupIssueSeverity.Error)?.Message
        ?? issues.FirstOrDefault(issue => issue.FieldId == this.field.Description.Id && issue.Severity is SetupIssueSeverity.Error)?.Message;

    public void Update(SetupField current, long version, IReadOnlyList<SetupIssue> editorIssues, bool isDisabled)
    {
        field = current;
        editVersion = version;
        issues = editorIssues;
        disabled = isDisabled;
        IsVisible = current.Description.IsVisible;
        // The text is reseeded when the input is uninitialized, or when nothing is pending and the
        // field isn't sensitive.
        if (!Input.Initialized || !Input.Pending && !sensitiveInput)
        {
            Input.Text = current switch
            {
                SetupTextField typed => typed.Value,
                SetupUriField typed => typed.Value?.ToString() ?? string.Empty,
                SetupExecutableField typed => typed.Value.Value,
                SetupIntegerField typed => typed.Value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                SetupDecimalField typed => typed.Value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                SetupChoiceField typed => typed.Value,
                _ => string.Empty
            };
            Input.Initialized = true;
        }
        Render();
        // restored is true when the field was unavailable at the last Update and is available now,
        // which triggers a reload.
        var restored = wasUnavailable && !Unavailable; wasUnavailable = Unavailable;
        if (current is SetupChoiceField && (requestedVersion != version || restored)) {
            requestedVersion = version;
            _ = LoadChoicesAsync(true);
        }
    }

    internal void Release()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        choiceCancellation?.Cancel();
        foreach (var child in children.Values) child.Release();
    }

    internal static TextBlock Text(string value, string? kind = null)
    {
        var block = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
        if (kind is not null) block.Classes.Add(kind);
        return block;
    }

    private Control TextBoxInput(bool picker, bool masked, int? maximumLength, string? placeholder = null)
    {
        // A MaxLength of 0 means no limit for a TextBox.
        text = new TextBox { PlaceholderText = placeholder, MaxLength = maximumLength ?? 0 };
        if (masked) text.PasswordChar = '•';
        AutomationProperties.SetName(text, field.Description.DisplayName);
        text.TextChanged += (_, _) => {
            var value = text.Text ?? string.Empty;
            if (syncing || value == Value) return;
            _ = field switch { SetupTextField typed => SetTextAsync(typed, value), SetupUriField typed => SetUriAsync(typed, value), SetupExecutableField typed => SetExecutableAsync(typed, value), _ => Task.CompletedTask };
        };
        // The Browse button is added only when a picker is requested and the host implements the
        // path-picker interface.
        if (!picker || host is not IInferenceSettingsPathPicker) return text;
        browse = InferenceSettingsEditor.Button("Browse…", "outline", PickPathAsync);
        var panel = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        browse.Margin = new Thickness(8, 0, 0, 0);
        panel.Children.Add(browse); panel.Children.Add(text);
        return panel;
    }

    private async Task ApplyAsync(SetupEditResult result)
    {
        if (disposed) return;
        // Any result other than Applied leaves the edit pending; with no issues of its own it gets
        // a generic error whose code is "input-" plus the lowercased state, e.g. "input-invalid".
        Input.Pending = result.State is not SetupEditState.Applied;
        Input.Issues = result.Issues.Count > 0 ? result.Issues : Input.Pending ? [new SetupIssue("input-" + result.State.ToString().ToLowerInvariant(), "The edit was not applied. Review the current settings and try again.", field.Description.Id, Severity: SetupIssueSeverity.Error)] : [];
        await edited(result);
    }

    private Task SetTextAsync(SetupTextField current, string value) { Value = value; return ApplyAsync(current.SetValue(value)); }
    private Task SetExecutableAsync(SetupExecutableField current, string value) { Value = value; return ApplyAsync(current.SetValue(new SetupExecutableReference(value))); }
    private Task SetChoiceAsync(SetupChoiceField current, string value) { Value = value; return ApplyAsync(current.SetValue(value)); }
    private async Task ChooseAsync(SetupChoiceField current, string value)
    {
        await SetChoiceAsync(current, value);
        // The chosen callback runs only if the control is still alive and the edit applied.
        if (!disposed && !Input.Pending && chosen is not null) await chosen(this);
    }
    private Task SetUriAsync(SetupUriField current, string value)
    {
        Value = value;
        // Empty text clears the value to null; text that isn't an absolute URL is reported as
        // invalid without calling SetValue, but Value still keeps it.
        if (value.Length > 0 && !Uri.TryCreate(value, UriKind.Absolute, out _)) return InvalidAsync("Enter an absolute URL.");
        return ApplyAsync(current.SetValue(value.Length == 0 ? null : new Uri(value, UriKind.Absolute)));
    }
    private Task SetNumberAsync<T>(SetupValueField<T?> current, SetupNumberEdit<T> edit) where T : struct
    {
        Value = edit.Text;
        // The typed text is stored even when the number is invalid, so the box keeps what was
        // entered.
        return edit.Error is null ? ApplyAsync(current.SetValue(edit.Value)) : InvalidAsync(edit.Error);
    }
    private Task InvalidAsync(string message) => ApplyAsync(new SetupEditResult(SetupEditState.Invalid, new[] { new SetupIssue("input-invalid", message, field.Description.Id, Severity: SetupIssueSeverity.Error) }));
    private async Task ReplaceSecretAsync()
    {
        if (field is not SetupSecretField typed) return;
        var result = typed.SetValue(SetupSecretEdit.Replace(Input.Secret));
        // The typed secret is cleared only when the replacement is applied, so a rejected
        // replacement keeps the text.
        if (result.State is SetupEditState.Applied) Input.Secret = string.Empty;
        await ApplyAsync(result);
    }
    private async Task SetSecretAsync(SetupSecretEdit change)
    {
        if (field is not SetupSecretField typed) return;
        // Keep or Clear discards any typed replacement before applying.
        Input.Secret = string.Empty;
        await ApplyAsync(typed.SetValue(change));
    }
}
