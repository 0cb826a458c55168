using System.Collections;

namespace Taldenix.Agent.Host.Platform;

/// <summary>The environment a Windows command starts with: this process's own, with the launch's changes applied.</summary>
internal static class WindowsEnvironment
{
    /// <summary>The variables that point a Windows command at its temporary folder.</summary>
    internal static IReadOnlyList<string> TemporaryVariables { get; } = ["TEMP", "TMP"];

    /// <summary>
    /// This process's environment with <paramref name="changes"/> applied in order, so a later change
    /// to a name wins. Names compare without regard to case, as Windows compares them.
    /// </summary>
    internal static Dictionary<string, string> Build(IReadOnlyList<KeyValuePair<string, string>> changes)
    {
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            environment[(string)entry.Key] = (string?)entry.Value ?? string.Empty;
        }
        foreach (var (name, value) in changes)
        {
            environment[name] = value;
        }
        return environment;
    }
}
