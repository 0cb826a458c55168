/*
 * Settings section for two path lists that widen what sessions may read or change. ReadAsync loads
 * both lists from CoreSettings and asks AgentReadScope which entries it refuses. Render rebuilds
 * one titled box per list from that snapshot. The Remove and Add buttons go through ChangeAsync,
 * which saves the edited list and calls Refresh. The settings subscription reacts only to these
 * two keys, and a save failure is kept in problem and carried into the next snapshot that
 * ReadAsync builds.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// The extra folders every session may read ("sandbox.readable-paths") and a read-write session may
/// change ("sandbox.writable-paths"): each listed with Remove, a folder added by the picker, and
/// the entries the write guard refuses marked with their reason.
/// </summary>
public sealed class FolderAccessGroup : Watching<FolderAccessGroup.Shown>
{
	/// <summary>
	/// Both ReadAsync and Render walk this array, so its order is the order of the boxes on screen.
	/// </summary>
	private static readonly (string Key, string Title)[] Lists =
		[("sandbox.readable-paths", "Sessions can also read"), ("sandbox.writable-paths", "Sessions can also change")];

	private readonly ShellContext shell;
	private readonly CoreSettings settings;
	private readonly StackPanel body = Forms.Stack(16);
	/// <summary>
	/// Message of the last failed save; ChangeAsync clears it before each attempt.
	/// </summary>
	private string? problem;

	public FolderAccessGroup(ShellContext shell)
	{
		this.shell = shell;
		settings = shell.Get<CoreSettings>();
		Content = body;
	}

	public sealed record Shown(ShownList<Folder> Folders, string? Problem);

	/// <summary>One configured folder of one list, with the reason it is not granted, if any.</summary>
	public sealed record Folder(string Key, string Path, string? Refusal);

	protected override IEnumerable<UiChangeSubscription> Owners =>
		[(changed, cancellationToken) => SubscribeAsync(changed, cancellationToken)];

	private async ValueTask<IAsyncDisposable> SubscribeAsync(Func<CancellationToken, ValueTask> changed, CancellationToken cancellationToken) =>
		await settings.SubscribeAsync((change, token) => change.Key is "sandbox.readable-paths" or "sandbox.writable-paths"
			? changed(token) : ValueTask.CompletedTask, cancellationToken);

	protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
	{
		var values = await settings.GetAsync(cancellationToken);
		var folders = new List<Folder>();
		foreach (var (key, _) in Lists)
		{
			var entries = values.Get<IReadOnlyList<string>>(key) ?? [];
			// Refusals are matched to entries by exact path string. With entries "/a" and "/b" and
			// only "/b" refused, "/a" shows plainly and "/b" shows its reason.
			var refused = (await shell.Get<AgentReadScope>().RefusedAsync(entries, cancellationToken)).ToDictionary(item => item.Path, item => item.Reason);
			folders.AddRange(entries.Select(entry => new Folder(key, entry, refused.GetValueOrDefault(entry))));
		}
		return new Shown(new ShownList<Folder>(folders), problem);
	}

	protected override void Render(Shown? previous, Shown current)
	{
		// Every child is thrown away and rebuilt from current, so previous is not used.
		body.Children.Clear();
		foreach (var (key, title) in Lists)
		{
			var heading = Forms.Heading(title, 3);
			heading.Classes.Add("settings-group-title");
			var box = Forms.Stack(4, heading);
			box.Classes.Add("settings-group");
			foreach (var folder in current.Folders.Where(folder => folder.Key == key))
			{
				var text = folder.Refusal is { } reason
					? Forms.Stack(2, Forms.Text(folder.Path, "path"), Forms.Text(reason, "error"))
					: Forms.Stack(2, Forms.Text(folder.Path, "path"));
				box.Children.Add(Forms.ListRow(text, Forms.Button("Remove", "ghost", () => ChangeAsync(key, folder.Path, false), ButtonSize.Small)));
			}
			box.Children.Add(Forms.Button("Add folder…", "secondary", async () =>
			{
				// A cancelled picker returns null and nothing is saved.
				if (await shell.Get<IFilePicker>().PickFolderAsync(title) is { } picked) await ChangeAsync(key, picked, true);
			}, ButtonSize.Small));
			body.Children.Add(box);
		}
		if (current.Problem is { } message) body.Children.Add(Forms.Text(message, "error"));
	}

	private async Task ChangeAsync(string key, string path, bool add)
	{
		problem = null;
		try
		{
			var values = await settings.GetAsync();
			// Every copy of path is dropped first, so Remove deletes duplicates too and Add never
			// repeats an entry: adding "/a" to ["/a", "/b"] gives ["/b", "/a"].
			var entries = (values.Get<IReadOnlyList<string>>(key) ?? []).Where(entry => entry != path).ToList();
			if (add) entries.Add(path);
			values.Set(key, entries);
			await settings.SaveAsync(values);
		}
		catch (Exception error) when (error is not OperationCanceledException) { problem = error.Message; }
		Refresh();
	}
}
