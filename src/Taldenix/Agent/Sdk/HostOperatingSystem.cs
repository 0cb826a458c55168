namespace Taldenix.Agent.Sdk;

/// <summary>Identifies the platform this host is running on.</summary>
public static class HostOperatingSystem
{
    /// <summary>The current platform's name, installed by its host.</summary>
    internal static string Current => Volatile.Read(ref current) ?? throw new InvalidOperationException("No operating system is installed; the host's platform module installs it at startup.");

    /// <summary>The names accepted by <see cref="Use"/>, keyed by the host's platform key.</summary>
    internal static IReadOnlyDictionary<string, string> Names { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
        {
        ["macos"] = "macOS",
        ["linux"] = "Linux",
        ["windows"] = "Windows"
        };

    /// <summary>
    /// Holds the installed key, not its display name; null until Use runs, so Current throws before
    /// the platform module installs one.
    /// </summary>
    private static string? current;

    /// <summary>Installs the current operating system by the host platform's <paramref name="key"/>.</summary>
    public static void Use(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Keys match by ordinal comparison, so case must be exact: "MacOS" or "Linux" is refused.
        if ( !Names.ContainsKey(key) )
        {
            throw new ArgumentException(
                $"\"{key}\" is not macos, linux or windows.",
                nameof(key));
        }

        // A later call replaces the installed key; the volatile write pairs with the volatile read
        // in Current so other threads see the newest key.
        Volatile.Write(ref current, key);
    }
}
