using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;

namespace Taldenix.Agent.Host.Core;

/// <summary>One folder the host keeps data in, with where it is wired from. A folder that cannot be resolved is carried as <see cref="Problem"/> rather than failing, so the report over all of them still answers.</summary>
public sealed record StorageLocation(string Name, string SettingKey, string? Folder, string? Default, string? Problem);

/// <summary>Where the host keeps its data, read from the same settings the host reads from. A decision in one place is not visible from the outside, so this is the way to see what it decided; <see cref="Describe(StorageLocation)"/> renders one location the same way <see cref="DescribeAsync(CancellationToken)"/> renders them all.</summary>
public sealed class StorageLocations(CoreSettings settings, DataStoreLocations dataStores, PluginHostOptions packages)
{
	public async Task<IReadOnlyList<StorageLocation>> ReadAsync(CancellationToken cancellationToken = default)
	{
		// Started once and awaited by both the Plugins and Extensions entries, so the user roots
		// are read only a single time.
		var roots = packages.ReadUserRootsAsync(cancellationToken);
		// Entries are read one after another in this fixed order, which is also the order the
		// description prints them in.
		return
		[
			await OneAsync("Plugin data", "data-store.location", () => dataStores.ReadRootAsync(cancellationToken), () => Task.FromResult(dataStores.DefaultRoot), cancellationToken).ConfigureAwait(false),
			await OneAsync("Worktrees", "worktrees.root", () => settings.ReadWorktreesRootAsync(cancellationToken), null, cancellationToken).ConfigureAwait(false),
			await OneAsync("Temporary files", "default-temp-location", () => settings.ReadDefaultTempLocationAsync(cancellationToken), null, cancellationToken).ConfigureAwait(false),
			await OneAsync("Attachments", "attachments.folder", () => settings.ReadAttachmentsFolderAsync(cancellationToken), null, cancellationToken).ConfigureAwait(false),
			await OneAsync("Model files", "tensor.model-store", () => settings.ReadTensorModelStoreAsync(cancellationToken), null, cancellationToken).ConfigureAwait(false),
			await OneAsync("Plugins", "plugins.root", async () => (await roots.ConfigureAwait(false)).Plugins, null, cancellationToken).ConfigureAwait(false),
			await OneAsync("Extensions", "extensions.root", async () => (await roots.ConfigureAwait(false)).Extensions, null, cancellationToken).ConfigureAwait(false)
		];
	}

	public async Task<string> DescribeAsync(CancellationToken cancellationToken = default)
	{
		var locations = await ReadAsync(cancellationToken).ConfigureAwait(false);
		return string.Join('\n', locations.Select(Describe));
	}

	/// <summary>This location as the line <see cref="DescribeAsync(CancellationToken)"/> prints for it.</summary>
	internal static string Describe(StorageLocation location)
	{
		ArgumentNullException.ThrowIfNull(location);
		var folder = location.Folder;
		if (folder is null)
			return $"- {location.Name}: unavailable; the {location.SettingKey} setting {location.Problem}";
		var fallback = location.Default;
		// Default is null when the folder already equals its default, so the first form reads "at
		// its default".
		return fallback is null
			? $"- {location.Name}: {folder} (setting {location.SettingKey}, at its default)"
			: $"- {location.Name}: {folder} (setting {location.SettingKey}; the default is {fallback})";
	}

	private async Task<StorageLocation> OneAsync(string name, string key, Func<Task<string>> folder, Func<Task<string>>? fallback, CancellationToken cancellationToken)
	{
		try
		{
			var current = await folder().ConfigureAwait(false);
			// Plugin data has its own default root; every other key asks the settings for the
			// default of that same key.
			var fallbackFolder = fallback is null ? await settings.ReadStorageDefaultAsync(key, cancellationToken).ConfigureAwait(false) : await fallback().ConfigureAwait(false);
			return new StorageLocation(name, key, current, Same(current, fallbackFolder) ? null : fallbackFolder, null);
		}
		catch (InvalidOperationException ex)
		{
			return new StorageLocation(name, key, null, null, ex.Message);
		}
	}

	/// <summary>Whether two paths name the same folder, comparing their full forms without a trailing separator and with case counting.</summary>
	private static bool Same(string left, string right) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.Ordinal);
}
