using System.Collections.Immutable;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// The accounts one plugin declares in one settings group (or ungrouped): each with its sign-in
/// state and a Sign in or Sign out action. A user-or-project account follows
/// <see cref="ProjectId"/>, which the section sets from its scope picker.
/// </summary>
public sealed class AccountsGroup : Watching<AccountsGroup.Shown>
{
	private readonly OAuthAccounts accounts;
	private readonly string pluginId;
	private readonly string? group;
	private readonly StackPanel rows = Forms.Stack(6);
	private Guid? projectId;
	private string? problem;
	private bool working;

	public AccountsGroup(ShellContext shell, string pluginId, string? group)
	{
		accounts = shell.Get<OAuthAccounts>();
		this.pluginId = pluginId;
		this.group = group;
		Content = rows;
	}

	/// <summary>The project whose account layer is shown; null shows the user layer.</summary>
	public Guid? ProjectId
	{
		get => projectId;
		set
		{
			if (projectId == value) return;
			projectId = value;
			Refresh();
		}
	}

	public sealed record Shown(ShownList<Row> Rows, string? Problem, bool Working);

	/// <summary>One declared account at the shown layer.</summary>
	public sealed record Row(string Key, string Name, string Description, DateTimeOffset? SignedInAt, Guid? Layer);

	protected override IEnumerable<UiChangeSubscription> Owners =>
	[
		(changed, cancellationToken) => accounts.SubscribeAsync(pluginId, changed, cancellationToken),
	];

	protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
	{
		var project = projectId;
		ImmutableArray<OAuthAccountStatus> statuses = await accounts.ListAsync(pluginId, project, cancellationToken);
		// A project layer shows only for an account that may hold one; a user-only account keeps its
		// user sign-in whatever project is chosen.
		var shown = statuses
			.Where(status => status.Account.Group == group)
			.Select(status =>
			{
				var layer = project is { } chosen && status.Account.Scope is not SettingScope.User ? chosen : (Guid?)null;
				var signedIn = layer is null ? status.UserSignedInAt : status.ProjectSignedInAt;
				return new Row(status.Account.Key, status.Account.DisplayName, status.Account.ShortDescription, signedIn, layer);
			});
		return new Shown(new ShownList<Row>(shown), problem, working);
	}

	protected override void Render(Shown? previous, Shown current)
	{
		rows.Children.Clear();
		IsVisible = current.Rows.Count > 0;
		foreach (var row in current.Rows)
		{
			var state = row.SignedInAt is { } at ? $"Signed in {at.LocalDateTime:g}" : "Not signed in";
			var action = row.SignedInAt is null
				? Forms.Button("Sign in", "secondary", () => RunAsync(token => accounts.SignInAsync(pluginId, row.Key, row.Layer, null, token)), ButtonSize.Small, !current.Working)
				: Forms.Button("Sign out", "secondary", () => RunAsync(token => accounts.SignOutAsync(pluginId, row.Key, row.Layer, token)), ButtonSize.Small, !current.Working);
			rows.Children.Add(Forms.ListRow(
				Forms.Stack(2, Forms.Text(row.Name, "label"), Forms.Text(row.Description, "note"), Forms.Text(state, "muted")),
				action));
		}
		if (current.Problem is { } text) rows.Children.Add(Forms.Text(text, "error"));
	}

	private async Task RunAsync(Func<CancellationToken, Task> operation)
	{
		working = true;
		problem = null;
		Refresh();
		try
		{
			await operation(CancellationToken.None);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			problem = error.Message;
		}
		finally
		{
			working = false;
			Refresh();
		}
	}
}
