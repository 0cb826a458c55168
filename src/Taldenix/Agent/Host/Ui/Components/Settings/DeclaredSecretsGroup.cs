/*
 * Shows the secrets one plugin declares within one settings group, keeping only a saved-or-not
 * flag for each. Save and Clear go through RunAsync, which records any failure message in a field
 * and then calls Refresh, so the next Render shows the message. Any change published on the shell
 * also triggers a re-read.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// The secrets one plugin declares in one settings group (or ungrouped): each with whether a value
/// is saved, a field to save a new one and a Clear action. Values are never read back into the view.
/// </summary>
public sealed class DeclaredSecretsGroup : Watching<DeclaredSecretsGroup.Shown>
{
	private readonly ShellContext shell;
	private readonly DeclaredSecrets secrets;
	private readonly string pluginId;
	/// <summary>
	/// A null group matches only secrets whose Group is null, that is, the ungrouped ones.
	/// </summary>
	private readonly string? group;
	private readonly StackPanel rows = Forms.Stack(6);
	/// <summary>
	/// The last failure message, kept until the next Save or Clear starts.
	/// </summary>
	private string? problem;

	public DeclaredSecretsGroup(ShellContext shell, string pluginId, string? group)
	{
		this.shell = shell;
		secrets = shell.Get<DeclaredSecrets>();
		this.pluginId = pluginId;
		this.group = group;
		Content = rows;
	}

	public sealed record Shown(ShownList<Row> Rows, string? Problem);

	/// <summary>One declared secret and whether a value is saved for it.</summary>
	public sealed record Row(string Key, string Name, string Description, bool Saved);

	protected override IEnumerable<UiChangeSubscription> Owners => [new UiChangeSubscription(shell.Publication.SubscribeChangesAsync)];

	protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
	{
		var rowsShown = new List<Row>();
		// Each secret's value is read only to test it for null; the value itself is never kept.
		foreach (var secret in (await secrets.ListAsync(pluginId, cancellationToken)).Where(secret => secret.Group == group))
			rowsShown.Add(new Row(secret.Key, secret.DisplayName, secret.ShortDescription,
				await secrets.ReadAsync(pluginId, secret.Key, cancellationToken) is not null));
		return new Shown(new ShownList<Row>(rowsShown), problem);
	}

	protected override void Render(Shown? previous, Shown current)
	{
		rows.Children.Clear();
		// The group hides itself when the plugin declares no secrets in it.
		IsVisible = current.Rows.Count > 0;
		foreach (var row in current.Rows)
		{
			var value = new TextBox { PasswordChar = '•', PlaceholderText = row.Saved ? "Saved" : "Not set", MinWidth = 220 };
			// An empty field saves nothing, yet RunAsync still clears the problem and refreshes.
			var save = Forms.Button("Save", "secondary", () => RunAsync(() => string.IsNullOrEmpty(value.Text)
				? Task.CompletedTask : secrets.SaveAsync(pluginId, row.Key, value.Text)), ButtonSize.Small);
			var actions = row.Saved
				? Forms.Row(value, save, Forms.Button("Clear", "ghost", () => RunAsync(() => secrets.DeleteAsync(pluginId, row.Key)), ButtonSize.Small))
				: Forms.Row(value, save);
			rows.Children.Add(Forms.ListRow(Forms.Stack(2, Forms.Text(row.Name, "label"), Forms.Text(row.Description, "note")), actions));
		}
		if (current.Problem is { } text) rows.Children.Add(Forms.Text(text, "error"));
	}

	private async Task RunAsync(Func<Task> operation)
	{
		// Clearing the problem first means a successful action removes the previous error.
		problem = null;
		try { await operation(); }
		catch (Exception error) when (error is not OperationCanceledException) { problem = error.Message; }
		// Runs after both success and failure, so the Saved flags and the message are read again.
		Refresh();
	}
}
