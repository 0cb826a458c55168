namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// Ordered candidate list for locating a python3 executable outside the bundled SDK.
/// </summary>
public interface IPythonSearch
{
    /// <summary>
    /// Candidates are tried in the order given.
    /// </summary>
    IReadOnlyList<string> Candidates { get; }
}
