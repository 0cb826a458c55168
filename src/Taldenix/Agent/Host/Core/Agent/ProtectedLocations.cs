using System.IO;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The paths no part of the agent may write.</summary>
/// <remarks>
/// An absolute path is checked in two forms, because the same directory has
/// both. macOS keeps <c>/etc</c> as a symbolic link to <c>/private/etc</c>:
/// a tool handed <c>/etc/hosts</c> passes a check on its symbolic form while
/// the filesystem acts on its resolved form, so the check must be made on the
/// resolved form as well. Only an existing component is resolved: a path
/// still to be created links to nothing yet.
/// </remarks>
public sealed record ProtectedLocations(string SettingsHome, string DataStoreRoot, IReadOnlyList<string> Homes);

/// <summary>The write policy the host stands on, for the built-in tools and
/// the agent together.</summary>
/// <remarks>
/// The settings and data store roots are where the agent's own configuration
/// lives; no agent tool may write inside either. The agent must be able to
/// write workspace files without review, and that is only safe if it cannot
/// rewrite its own policy in the same motion.
/// </remarks>
public static class AgentWriteGuard
{
    /// <summary>The user's own home folder.</summary>
    public static string WriteProtectedHome { get; } = SettingsLocations.UserHome;

    /// <summary>
    /// Only the real form of the path is compared, so a symbolic link into the home folder is
    /// caught; relative or blank paths are never reported as protected.
    /// </summary>
    public static bool IsWriteProtected(string path)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && Forms(WriteProtectedHome).Any(
        home => PathContainment.IsWithin(ToolPaths.Real(path), home));

    /// <summary>
    /// True when any form of the path lies in a working-folder store or under the data store root;
    /// a relative path always answers false.
    /// </summary>
    public static bool InDataStore(string path, string dataStoreRoot)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && Forms(path).Any(
        form => FeatureDataStore.InWorkingFolderStore(form) || Inside(form, dataStoreRoot));

    /// <summary>
    /// The converse of InDataStore: true when the path is an ancestor of, or equal to, a data
    /// store.
    /// </summary>
    public static bool HoldsDataStore(string path, string dataStoreRoot)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && Forms(path).Any(
        form => FeatureDataStore.HoldsWorkingFolderStore(form) || Holds(form, dataStoreRoot));

    /// <summary>Why a folder cannot be a workspace, or nothing where it
    /// can.</summary>
    public static string? Refusal(string entry, ProtectedLocations locations)
    {
        ArgumentNullException.ThrowIfNull(locations);

        // Trimmed for the check and for Forms below, so surrounding whitespace in a settings entry
        // neither refuses nor disguises a folder.
        if (string.IsNullOrWhiteSpace(entry) || !Path.IsPathFullyQualified(entry.Trim()))
        {
            return "it is not an absolute path";
        }

        // Every check runs on the literal and the resolved form; the first refusal on either form
        // wins, so a link into a protected folder is refused.
        foreach (string form in Forms(entry.Trim()))
        {
            if (IsFilesystemRoot(form))
            {
                return "it is the filesystem root";
            }

            // A folder inside the settings folder would put the workspace's
            // own instructions and policy on the writable side; one
            // containing it would expose the settings folder as well.
            if (Inside(form, locations.SettingsHome))
            {
                return $"it is inside the settings folder {locations.SettingsHome}";
            }

            if (Holds(form, locations.SettingsHome))
            {
                return $"it holds the settings folder {locations.SettingsHome}";
            }

            // Only containment is refused here; a folder holding the data store is not refused by
            // this method.
            if (Inside(form, locations.DataStoreRoot))
            {
                return $"it is inside the data store {locations.DataStoreRoot}";
            }

            // The home folder, volume roots and system folders are asked of
            // the loaded path rules rather than listed here.
            string? reserved = ReservedLocation(form, locations.Homes);

            if (reserved is not null)
            {
                return reserved;
            }
        }

        return null;
    }

    /// <summary>Whether a path is itself a filesystem root, on either
    /// separator.</summary>
    internal static bool IsFilesystemRoot(string path)
    {
        // An empty root falls back to the separator, so an unrooted path compares against it; for
        // a drive path the root loses its trailing separator, so both the drive with and without
        // it count as the root.
        string trimmed = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path) ?? Path.DirectorySeparatorChar.ToString());

        return path.Length == 0 || string.Equals(path, trimmed, StringComparison.Ordinal);
    }

    /// <summary>Why a path cannot be a workspace for a reason that is not
    /// one of the settings, or nothing where it can: it is or holds a home
    /// folder, it is a volume root or directly beneath one, or it lies
    /// inside a system folder.</summary>
    /// <param name="path">The resolved absolute path to check.</param>
    /// <param name="homes">The home folder forms already resolved; the caller
    /// resolves them once rather than per candidate.</param>
    /// <param name="extraSystemFolders">Further system folders refused along
    /// with the rules' own; none when null.</param>
    internal static string? ReservedLocation(string path, IEnumerable<string> homes, IEnumerable<string>? extraSystemFolders = null)
    {
        // Holds includes equality, so the home folder itself is refused as well as any ancestor of
        // it.
        if (homes.Any(home => Holds(path, home)))
        {
            return "it is the home folder or holds it";
        }

        // The locations are a function of the operating system, so the
        // loaded rules are asked per decision rather than captured once.
        IPathRules rules = PathRules.Current;

        string? parent = Path.GetDirectoryName(path);

        // A path equal to a volume folder or one level beneath it is refused; deeper paths pass
        // this check.
        if (rules.VolumeFolders.Any(
        volumes => string.Equals(path, volumes, StringComparison.Ordinal) || string.Equals(parent, volumes, StringComparison.Ordinal)))
        {
            return "it is a volume root";
        }

        // The rules' own folders are checked before the extra ones, so the message names the first
        // match in that order.
        string? system = rules.SystemFolders.Concat(extraSystemFolders ?? []).FirstOrDefault(system => Inside(path, system));

        return system is null ? null : $"it is inside the system folder {system}";
    }

    /// <summary>
    /// A blank root protects nothing, so an unset location never refuses a path.
    /// </summary>
    private static bool Inside(string path, string? root)
        => !string.IsNullOrWhiteSpace(root) && Forms(root).Any(form => PathContainment.IsWithin(path, form));

    private static bool Holds(string path, string? protectedPath)
        => !string.IsNullOrWhiteSpace(protectedPath)
        && Forms(protectedPath).Any(form => PathContainment.IsWithin(form, path));

    private static IEnumerable<string> Forms(string path)
    {
        // GetFullPath normalises relative segments, so the separator is trimmed to let equal
        // folders compare ordinally.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        yield return full;

        string? resolved = null;

        try
        {
            // Resolution can fail on an unreadable component; only the literal form is checked
            // then.
            resolved = Path.TrimEndingDirectorySeparator(ToolPaths.Real(full));
        }
        // A component that cannot be inspected is left to fail at the
        // filesystem, where the failure is reported in context.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        // The resolved form is yielded only when it differs, so callers see one or two forms,
        // never a duplicate.
        if (resolved is not null && !string.Equals(resolved, full, StringComparison.Ordinal))
        {
            yield return resolved;
        }
    }
}
