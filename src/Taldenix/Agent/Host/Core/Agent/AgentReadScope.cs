using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// The folders beyond a session's own roots that the agent's tools and processes may reach, read
/// from the host settings each time they are asked for, and the folders they are never given:
/// an entry <see cref="AgentWriteGuard.Refusal"/> refuses is left out wherever it is configured.
/// </summary>
public sealed class AgentReadScope(CoreSettings settings, SettingsLocations locations, Serilog.ILogger logger)
{
    private const string ReadablePaths = "sandbox.readable-paths";
    private const string WritablePaths = "sandbox.writable-paths";

    /// <summary>Where a headless run keeps its control files.</summary>
    public string HeadlessFolder => HeadlessControl.Folder(locations.HomeDirectory);

    /// <summary>The data store root: its setting, or <c>data-store</c> in the settings home.</summary>
    public async Task<string> DataStoreAsync(CancellationToken cancellationToken = default)
        => Path.GetFullPath(await settings.ReadDataStoreLocationAsync(cancellationToken).ConfigureAwait(false)
            is { Length: > 0 } configured ? configured : Path.Combine(locations.HomeDirectory, FeatureDataStore.FolderName));

    /// <summary>The extra folders every session may read.</summary>
    public async Task<IReadOnlyList<string>> ReadExtrasAsync(CancellationToken cancellationToken = default)
        => await AllowedAsync(await ListAsync(ReadablePaths, cancellationToken).ConfigureAwait(false), ReadablePaths, cancellationToken).ConfigureAwait(false);

    /// <summary>The extra folders a read-write session may change.</summary>
    public async Task<IReadOnlyList<string>> WritableExtrasAsync(CancellationToken cancellationToken = default)
        => await AllowedAsync(await ListAsync(WritablePaths, cancellationToken).ConfigureAwait(false), WritablePaths, cancellationToken).ConfigureAwait(false);

    /// <summary>The folders writable whatever the session's mode: the temporary files location.</summary>
    public async Task<IReadOnlyList<string>> WritableInAnyModeAsync(CancellationToken cancellationToken = default)
        => Absolute([await settings.ReadDefaultTempLocationAsync(cancellationToken).ConfigureAwait(false)]);

    /// <summary>The managed workspace folders: each child of the worktrees root that is not itself a checkout.</summary>
    public async Task<IReadOnlyList<string>> WorkspaceFoldersAsync(CancellationToken cancellationToken = default)
    {
        string root = await settings.ReadWorktreesRootAsync(cancellationToken).ConfigureAwait(false);
        return Directory.Exists(root)
            ? [.. Directory.EnumerateDirectories(root).Where(folder => !Path.Exists(Path.Combine(folder, ".git"))).Order(StringComparer.Ordinal)]
            : [];
    }

    /// <summary>Each entry that may not be granted, with the reason.</summary>
    public async Task<IReadOnlyList<(string Path, string Reason)>> RefusedAsync(
        IReadOnlyList<string> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var protectedLocations = await ProtectedAsync(cancellationToken).ConfigureAwait(false);
        return [.. entries.Select(entry => (entry, Reason: AgentWriteGuard.Refusal(entry, protectedLocations)))
            .Where(item => item.Reason is not null).Select(item => (item.entry, item.Reason!))];
    }

    /// <summary>
    /// The absolute form of every entry of <paramref name="configured"/> that may be granted;
    /// each refused one is logged under <paramref name="source"/> and left out.
    /// </summary>
    public async Task<IReadOnlyList<string>> AllowedAsync(
        IReadOnlyList<string> configured, string source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configured);
        var protectedLocations = await ProtectedAsync(cancellationToken).ConfigureAwait(false);
        List<string> allowed = [];
        foreach (string entry in configured)
        {
            if (AgentWriteGuard.Refusal(entry, protectedLocations) is { } reason)
            {
                logger.Warning("{Source} entry {Entry} is not granted: {Reason}", source, entry, reason);
            }
            else if (Absolute([entry]) is [{ } absolute] && !allowed.Contains(absolute, StringComparer.Ordinal))
            {
                allowed.Add(absolute);
            }
        }

        return allowed.AsReadOnly();
    }

    /// <summary>The normalised absolute form of each entry that is an absolute path; others are dropped.</summary>
    public static IReadOnlyList<string> Absolute(IEnumerable<string> entries)
        => [.. entries.Where(entry => !string.IsNullOrWhiteSpace(entry) && Path.IsPathFullyQualified(entry.Trim()))
            .Select(entry => Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry.Trim())))];

    private async Task<ProtectedLocations> ProtectedAsync(CancellationToken cancellationToken)
        => new(locations.HomeDirectory, await DataStoreAsync(cancellationToken).ConfigureAwait(false),
            [.. new[] { SettingsLocations.UserHome }.Select(home => ToolPaths.Real(home))]);

    private async Task<IReadOnlyList<string>> ListAsync(string key, CancellationToken cancellationToken)
        => (await settings.GetAsync(cancellationToken).ConfigureAwait(false)).Get<IReadOnlyList<string>>(key) ?? [];
}
