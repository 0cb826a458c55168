using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings;

/// <summary>What a settings editor asks of the program that shows it, whatever draws it.</summary>
public interface IInferenceSettingsInteractionHost
{
    /// <summary>Whether an operation with these side effects may run; false leaves it undone.</summary>
    ValueTask<bool> AuthorizeAsync(string? operation, SetupSideEffect sideEffects, CancellationToken cancellationToken = default);

    /// <summary>Runs one authorized action of the settings through their manager.</summary>
    Task<SetupActionResult> ExecuteAsync(IInferenceSettingsManager manager, InferenceSettings settings,
        SetupActionDescriptor action, IProgress<SetupProgress>? progress, CancellationToken cancellationToken = default);

    /// <summary>Opens a sign-in or verification page in the user's browser.</summary>
    ValueTask OpenBrowserAsync(Uri uri, CancellationToken cancellationToken = default);

    /// <summary>Shows a folder in the file manager.</summary>
    Task RevealFolderAsync(string folder, CancellationToken cancellationToken);
}
