/*
 * Wraps an InferenceSettingsEditor, with its own heading, step list, save button and action
 * effects hidden, under a tab strip that has one tab per settings step title. Tab selection and
 * the editor's current step follow each other both ways, and a flag stops the echo between them.
 * State and commit events are re-raised with this control as sender, and saving happens only when
 * the owner calls SaveAsync.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.UI.Settings;
using Taldenix.Inference.UI.Settings.Avalonia;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>A saved connection's settings for editing: each step of the settings is a tab, so any
/// step can be reviewed directly rather than walked through in order.</summary>
public sealed class ConnectionTabs : UserControl
{
    private readonly InferenceSettingsEditor editor;
    private readonly TabStrip strip = new();
    /// <summary>
    /// True only while an editor step change is being copied into the strip, so the strip's
    /// resulting SelectionChanged does not write the index back into the editor.
    /// </summary>
    private bool syncing;

    public ConnectionTabs(InferenceSettings settings, IInferenceSettingsManager manager, IAvaloniaSettingsInteractionHost host)
    {
        editor = new InferenceSettingsEditor(settings, manager, host)
        {
            ShowSaveButton = false,
            ShowHeading = false,
            ShowStepList = false,
            ShowActionEffects = false,
        };
        IReadOnlyList<SetupStep> steps = settings.Steps;
        strip.ItemsSource = steps.Select(step => step.Title).ToArray();
        strip.SelectedIndex = 0;
        // With exactly one step, the strip is hidden because a single tab offers no choice.
        strip.IsVisible = steps.Count > 1;
        strip.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and that value is never passed to the
            // editor.
            if (!syncing && strip.SelectedIndex >= 0) editor.CurrentStepIndex = strip.SelectedIndex;
        };
        editor.StepChanged += (_, _) =>
        {
            syncing = true;
            strip.SelectedIndex = editor.CurrentStepIndex;
            syncing = false;
        };
        editor.StateChanged += (sender, args) => StateChanged?.Invoke(this, args);
        editor.CommitCompleted += (_, result) => CommitCompleted?.Invoke(this, result);
        var column = new StackPanel { Spacing = 12 };
        column.Children.Add(strip);
        column.Children.Add(editor);
        Content = column;
    }

    /// <summary>Content shown below the last tab's fields.</summary>
    public Control? MoreOptionsContent
    {
        get => editor.MoreOptionsContent;
        set => editor.MoreOptionsContent = value;
    }

    public SetupEditorState State => editor.State;

    public event EventHandler? StateChanged;
    public event EventHandler<SetupCommitResult>? CommitCompleted;

    public Task SaveAsync() => editor.SaveAsync();
}
