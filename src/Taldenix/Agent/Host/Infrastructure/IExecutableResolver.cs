namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Resolves executables in the host process so launches with an overridden child PATH remain deterministic.
/// </summary>
internal interface IExecutableResolver
{
    /// <summary>Returns the resolved executable path, or <c>null</c> when it cannot be resolved.</summary>
    string? Resolve(string executable, string workingDirectory, string path);

    /// <summary>
    /// Compares environment variable names, letting callers match PATH the way the platform does.
    /// </summary>
    StringComparer EnvironmentComparer { get; }
}
