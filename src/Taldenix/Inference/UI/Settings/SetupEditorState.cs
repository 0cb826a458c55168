namespace Taldenix.Inference.UI.Settings;

/// <summary>Where a settings editor stands for the window around it: whether Save may run now, and
/// whether it holds edits that are not saved.</summary>
/// <param name="CanSave">The settings can be saved and no action or save is running.</param>
/// <param name="HasUnsavedChanges">The draft differs from what was last saved.</param>
/// <param name="IsBusy">An action or a save is running.</param>
public sealed record SetupEditorState(bool CanSave, bool HasUnsavedChanges, bool IsBusy);
