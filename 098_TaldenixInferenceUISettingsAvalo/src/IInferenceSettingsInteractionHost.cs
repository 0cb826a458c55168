using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings;

/// <summary>What a settings editor asks of the program that shows it, whatever draws it.</summary>
public interface IInferenceSettingsInteractionHost
{
    /// <summary>Whether an operation with these side effects may run; false leaves it undone.</summary>
    ValueTask<bool> AuthorizeAsync(string? operation, SetupSideEffect sideEffects, CancellationToken cancellationToken = default);
}
