namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// Python interpreter discovery where the platform offers none: there are
/// no candidates.
/// </summary>
sealed class NoPythonSearch : IPythonSearch {
    /// <summary>
    /// One shared empty list, so every read returns the same instance.
    /// </summary>
    public IReadOnlyList<string> Candidates { get; } = Array.Empty<string>();
}
