using System.Reflection;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Checks a plugin's SDK requirements and compiled SDK references against the SDK the host ships.
/// </summary>
public static class PluginContractCompatibility
{
    /// <summary>Version of the host's SDK entry assembly.</summary>
    public static Version HostVersion { get; } = typeof(AgentPlugin).Assembly.GetName().Version!;

    /// <summary>Uses the host's SDK assembly name.</summary>
    public static string EntryAssemblyName { get; } = typeof(AgentPlugin).Assembly.GetName().Name!;

    /// <summary>Uses the shared-contract assembly name.</summary>
    public static string SharedAssemblyName { get; } = typeof(ISessionManager).Assembly.GetName().Name!;

    /// <summary>Earliest plugin SDK recommended for all features: the host SDK's major and minor.</summary>
    public static Version RecommendedMinimumVersion { get; } = new(HostVersion.Major, HostVersion.Minor);

    /// <summary>
    /// True for either SDK assembly name, compared case-insensitively.
    /// </summary>
    public static bool IsSdkAssembly(string name)
        => string.Equals(name, EntryAssemblyName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, SharedAssemblyName, StringComparison.OrdinalIgnoreCase);

    /// <summary>A failure message when <paramref name="minimum"/> exceeds the host SDK, or null.</summary>
    public static string? MinimumHostSdkError(Version? minimum) => MinimumHostSdkError(minimum, HostVersion);

    /// <summary>
    /// A failure message unless <paramref name="host"/> shares the required major and is at least the
    /// required major, minor and build; null when no minimum is given.
    /// </summary>
    internal static string? MinimumHostSdkError(Version? minimum, Version host)
    {
        if (minimum is null) return null;
        // Build is clamped to 0 because it is -1 when a Version has only major and minor; revision
        // is dropped. For example, 2.3 becomes 2.3.0.
        Version required = new(minimum.Major, minimum.Minor, Math.Max(minimum.Build, 0));
        Version running = new(host.Major, host.Minor, Math.Max(host.Build, 0));
        // The major must match exactly. Required 2.3.0 passes on host 2.5.1, fails on 2.2.9, and
        // fails on 3.0.0.
        return running.Major == required.Major && running >= required ? null :
            $"Requires host SDK {required} or newer within the same major; running host SDK is {running}.";
    }

    /// <summary>Warning.</summary>
    public static string? WarningFor(Version required)
    {
        ArgumentNullException.ThrowIfNull(required);
        // A major mismatch is reported on its own, even when the version is also lower.
        if (required.Major != RecommendedMinimumVersion.Major)
            return $"Plugin SDK {required} has a different major version from the host recommendation {RecommendedMinimumVersion}.";
        // The recommended minimum has no build part, so 2.3.0 compares as above 2.3 and gives no
        // warning.
        return required < RecommendedMinimumVersion
            ? $"Plugin SDK {required} is below the host's recommended minimum {RecommendedMinimumVersion}."
            : null;
    }

    /// <summary>
    /// Warnings when the manifest's declared SDK does not cover the compiled SDK reference: a different
    /// major, a different minor for the direct entry assembly, or a newer minor otherwise; followed by
    /// the recommendation warning for the reference.
    /// </summary>
    public static IReadOnlyList<string> ReferenceWarnings(Version declared, Version referenced, bool directEntry)
    {
        ArgumentNullException.ThrowIfNull(declared);
        ArgumentNullException.ThrowIfNull(referenced);
        var warnings = new List<string>();
        // The entry assembly's minor must match exactly. The shared assembly may be older but not
        // newer: declared 2.4 with referenced 2.3 warns only for the entry assembly.
        if (referenced.Major != declared.Major ||
            (directEntry && referenced.Minor != declared.Minor || !directEntry && referenced.Minor > declared.Minor))
            warnings.Add($"Manifest SDK {declared} does not cover compiled SDK reference {referenced}.");
        // The recommendation warning is added regardless of whether the coverage check warned.
        string? guidance = WarningFor(referenced);
        if (guidance is not null) warnings.Add(guidance);
        return warnings;
    }
}
