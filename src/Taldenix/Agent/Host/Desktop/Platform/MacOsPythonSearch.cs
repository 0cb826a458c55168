using Taldenix.Agent.Host.Core.Extensions;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>The macOS locations searched for a Python interpreter, in order.</summary>
internal sealed class MacOsPythonSearch : IPythonSearch
{
    /// <summary>
    /// Candidates are tried in order, so Homebrew's Apple silicon prefix wins over the Intel
    /// prefix, the framework install and the system stub.
    /// </summary>
    public IReadOnlyList<string> Candidates { get; } =
    [
        "/opt/homebrew/bin/python3",
        "/usr/local/bin/python3",
        "/Library/Frameworks/Python.framework/Versions/Current/bin/python3",
        "/usr/bin/python3",
    ];
}
