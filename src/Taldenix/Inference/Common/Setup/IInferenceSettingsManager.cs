namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// Executes provider actions and exposes autocomplete as a convenience operation.
/// </summary>
public interface IInferenceSettingsManager
{
    /// <summary>
    /// Runs one action and returns any user-resolvable issues. Transport failures remain exceptions;
    /// state documents are never treated as free-form text.
    /// </summary>
    Task<SetupActionResult> RunAsync(
        InferenceSettings settings,
        string actionId,
        IProgress<SetupProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Returns a page of completions for one identified text field.</summary>
    Task<SetupChoicePage> QueryChoicesAsync(
        InferenceSettings settings,
        string fieldId,
        SetupChoiceQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>Saves settings to the selected feature and provider target.</summary>
    Task<SetupCommitResult> SaveAsync(
        InferenceSettings settings,
        CancellationToken cancellationToken = default);
}
