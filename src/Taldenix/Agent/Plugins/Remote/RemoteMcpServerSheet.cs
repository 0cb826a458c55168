/*
 * Builds and shows a sheet for one remote MCP server, covering its status, definition, project
 * switch and consent, tool filter, accounts, secrets, usage, catalog and log. Each button sends an
 * action through the page's ActAsync, ProjectsAsync or SendAsync, and the edited text boxes take a
 * new saved baseline only when the page reports success. The discard guard calls Dirty, which
 * compares each tracked box with its baseline, so unsaved edits are caught before the sheet
 * closes. ShowAsync fills all the tracked boxes and gives the shown sheet to the guard.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

sealed class RemoteMcpServerSheet
{
	readonly RemoteMcpView page;
	readonly RemoteMcpServer server;
	readonly Guid? project;
	readonly RemoteDiscardGuard guard;
	/// <summary>
	/// Null until ShowAsync builds the fields, and Dirty then treats the name and entry as
	/// unchanged.
	/// </summary>
	RemoteMcpDefinition? definition;
	(TextBox Box, string Saved)? include, exclude;
	/// <summary>
	/// Keyed by account id. Each value pairs that account's label box with the label last saved for
	/// it.
	/// </summary>
	readonly Dictionary<string, (TextBox Box, string Saved)> labels = new(StringComparer.Ordinal);
	/// <summary>
	/// Any non-whitespace text here counts as an unsaved change.
	/// </summary>
	TextBox? created;
	/// <summary>
	/// The name and entry text as of the last load or successful save.
	/// </summary>
	string savedName = string.Empty, savedEntry = string.Empty;
	Taldenix.Agent.Common.UI.Dialogs.ISheet? sheet;
	public RemoteMcpServerSheet(RemoteMcpView page, IPluginUi ui, RemoteMcpServer server, Guid? project)
	{
		this.page = page; this.server = server; this.project = project;
		// The guard gets Dirty as a callback, and its Sheet is assigned in ShowAsync once the
		// sheet exists.
		guard = new RemoteDiscardGuard(ui, "server", Dirty);
	}
	/// <summary>
	/// Returns true when any tracked box differs from its baseline, with null text treated as
	/// empty. For example, saved name "docs" and typed "docs2" gives true. When every box matches,
	/// the sheet is dirty only if the new-account box holds text.
	/// </summary>
	bool Dirty()
	{
		var fields = definition;
		// Because && binds tighter than ||, this reads as "no fields yet, or both name and entry
		// match", and the filter and label checks are then required as well.
		if ((fields is null
			|| string.Equals(fields.Name.Text ?? string.Empty, savedName, StringComparison.Ordinal)
			&& string.Equals(fields.Entry.Text ?? string.Empty, savedEntry, StringComparison.Ordinal))
			&& (include is not { } offered || string.Equals(offered.Box.Text ?? string.Empty, offered.Saved, StringComparison.Ordinal))
			&& (exclude is not { } left || string.Equals(left.Box.Text ?? string.Empty, left.Saved, StringComparison.Ordinal))
			&& !labels.Values.Any(label => !string.Equals(label.Box.Text ?? string.Empty, label.Saved, StringComparison.Ordinal)))
		{
			return !string.IsNullOrWhiteSpace(created?.Text);
		}
		return true;
	}
	public async Task ShowAsync()
	{
		var content = Forms.Stack(10);
		// Shows the status, with ": reason" added only when a reason exists.
		content.Children.Add(Forms.Text(server.State.Status + (server.State.Reason is null ? string.Empty : ": " + server.State.Reason)));
		if (server.FilePath is { } path) content.Children.Add(Forms.Text(path, "muted"));
		// The failure time is shown in local time using the current culture's short "g" pattern.
		if (server.LastFailure is { } failure)
			content.Children.Add(Forms.Text("Last failure" + (server.LastFailureAt is { } at ? " " + at.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : string.Empty) + ": " + failure, "muted"));
		if (server.ReconciliationFailure is { } reconciliation)
			content.Children.Add(Forms.Text(reconciliation, "muted"));
		var fields = RemoteMcpView.DefinitionFields(server.State.Name, server.Entry);
		definition = fields;
		// The baseline is read back from the boxes DefinitionFields filled, so it matches their
		// text exactly.
		savedName = fields.Name.Text ?? string.Empty;
		savedEntry = fields.Entry.Text ?? string.Empty;
		var key = server.State.ControlKey;
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		actions.Children.Add(Forms.Button("Save", "secondary", async () =>
		{
			// The name is trimmed for sending, but the baseline keeps the raw box text so Dirty
			// compares like with like.
			var name = (fields.Name.Text ?? string.Empty).Trim();
			if (name.Length is 0) { page.Show("A server needs a name."); return; }
			// Parse reports its own errors through page.Show and yields null, which stops the
			// save.
			if (RemoteMcpView.Parse(fields.Entry.Text, page.Show) is not { } entry) return;
			if (await page.ActAsync(RemoteMcpView.Act("update", key, project) with { Name = name, Entry = entry }).ConfigureAwait(true))
			{
				savedName = fields.Name.Text ?? string.Empty;
				savedEntry = fields.Entry.Text ?? string.Empty;
			}
		}, ButtonSize.Small));
		if (server.Removable)
			actions.Children.Add(Forms.Button("Remove", "ghost", () => RemoveAsync(key), ButtonSize.Small));
		content.Children.Add(fields.Fields);
		content.Children.Add(actions);

		// The enable switch and the consent buttons need a chosen project to act on.
		if (project is { } chosen)
		{
			var toggle = new ToggleSwitch { IsChecked = server.Enabled, OnContent = "On in this project", OffContent = "Off in this project" };
			// This runs without being awaited, and a null IsChecked is sent as false. The switch
			// is not tracked by Dirty.
			toggle.IsCheckedChanged += (_, _) => _ = page.ActAsync(RemoteMcpView.Act("enable", key, chosen) with { Enabled = toggle.IsChecked ?? false });
			content.Children.Add(toggle);
			if (server.State.Consent is { } required)
				content.Children.Add(Forms.Row([
					Forms.Text("Consent: " + required),
					Forms.Button("Allow", "ghost", () => page.ActAsync(RemoteMcpView.Act("allow", key, chosen) with { Granted = true }), ButtonSize.Small),
					Forms.Button("Refuse", "ghost", () => page.ActAsync(RemoteMcpView.Act("allow", key, chosen) with { Granted = false }), ButtonSize.Small),
				]));
		}
		else
		{
			content.Children.Add(Forms.Text("Choose a project on the page to turn this server on or off there.", "muted"));
		}
		content.Children.Add(Filter(key));
		content.Children.Add(Accounts(key));

		foreach (var secret in server.Secrets)
		{
			var saved = Forms.Text(secret.Name + " · " + (secret.Saved ? "saved" : "not saved"));
			content.Children.Add(RemoteLayout.ListItem(Forms.ListRow(
				[saved, Forms.Button("Enter", "ghost", () => page.SendAsync(RemoteMcpView.Act("secret", key, project) with { SecretName = secret.Name }), ButtonSize.Small)]), saved));
		}
		if (server.Sessions.Count > 0 || server.Workers > 0)
			content.Children.Add(Forms.Text("Used by " + string.Join(", ", server.Sessions)
				+ (server.Workers > 0 ? $" and {server.Workers} workers" : string.Empty), "muted"));
		if (server.Catalog is { } catalog)
			content.Children.Add(Forms.Text(
				$"{catalog.ToolsOffered} of {catalog.ToolsTotal} tools · {catalog.Resources} resources · {catalog.ResourceTemplates} templates · {catalog.Prompts} prompts", "muted"));
		content.Children.Add(Forms.Text("Log", "label"));
		content.Children.Add(RemoteMcpView.Lines(server.Log));

		// sheet is null until ShowSheetAsync returns. Dismissal passes through guard.CanDismiss.
		var close = Forms.Button("Close", "primary", () => sheet?.RequestDismiss());
		close.HorizontalAlignment = HorizontalAlignment.Right;
		sheet = await page.ShowSheetAsync(new(server.State.Name,
			new ScrollViewer { Content = content, MaxHeight = 640 }, close, null, guard.CanDismiss)
		{ Size = Taldenix.Agent.Common.UI.Dialogs.DialogSize.Medium }).ConfigureAwait(true);
		guard.Sheet = sheet;
		// ShowAsync finishes only after the sheet has closed.
		await sheet.Completion.ConfigureAwait(true);
	}
	StackPanel Filter(string key)
	{
		// This returns early, so include and exclude stay null and Dirty ignores the filter.
		if (server.FiltersUnreadable)
			return Forms.Stack(2, Forms.Text("The tool filters could not be read.", "muted"));
		var include = new TextBox { Text = string.Join(Environment.NewLine, server.ProjectFilter.Include), AcceptsReturn = true, PlaceholderText = "Every tool" };
		var exclude = new TextBox { Text = string.Join(Environment.NewLine, server.ProjectFilter.Exclude), AcceptsReturn = true, PlaceholderText = "None" };
		Avalonia.Automation.AutomationProperties.SetName(include, "Tools offered");
		Avalonia.Automation.AutomationProperties.SetName(exclude, "Tools left out");
		// The baselines hold the raw text of each box, one tool per line.
		this.include = (include, include.Text ?? string.Empty);
		this.exclude = (exclude, exclude.Text ?? string.Empty);
		return Forms.Stack(4, Forms.Text("Tool filter", "label"),
			Forms.Row([Forms.Field("Offer", include), Forms.Field("Leave out", exclude)]),
			Forms.Button("Save filter", "secondary", async () =>
			{
				var offered = include.Text ?? string.Empty;
				var left = exclude.Text ?? string.Empty;
				if (await page.ActAsync(RemoteMcpView.Act("filter", key, project) with { Filter = new RemoteMcpToolFilter(Lines(offered), Lines(left)) }).ConfigureAwait(true))
				{
					// The raw box text becomes the baseline, not the parsed lines. So "a\n\nb"
					// stays clean after saving even though the blank line was dropped.
					this.include = (include, offered);
					this.exclude = (exclude, left);
				}
			}, ButtonSize.Small));
	}
	StackPanel Accounts(string key)
	{
		var project = this.project;
		var panel = Forms.Stack(4, Forms.Text("Accounts", "label"));
		if (server.AccountsUnreadable)
			panel.Children.Add(Forms.Text("The accounts could not be read.", "muted"));
		foreach (var account in server.Accounts)
		{
			var label = new TextBox { Text = account.Label };
			Avalonia.Automation.AutomationProperties.SetName(label, "Account label");
			labels[account.Id] = (label, label.Text ?? string.Empty);
			var used = Forms.Text(string.Empty, "muted");
			var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
			// The final argument is false for the account already assigned, whose button reads "In
			// use".
			actions.Children.Add(Forms.Button(account.Id == server.AssignedAccountId ? "In use" : "Use", "ghost",
				() => page.ActAsync(RemoteMcpView.Act("account.choose", key, project) with { AccountId = account.Id }),
				ButtonSize.Small, account.Id != server.AssignedAccountId));
			actions.Children.Add(Forms.Button("Rename", "ghost", async () =>
			{
				var sent = label.Text ?? string.Empty;
				if (await page.ActAsync(RemoteMcpView.Act("account.rename", key, project) with { AccountId = account.Id, Label = sent }).ConfigureAwait(true))
					labels[account.Id] = (label, sent);
			}, ButtonSize.Small));
			actions.Children.Add(Forms.Button("Projects", "ghost", async () =>
			{
				// A null result leaves the usage text unchanged.
				if (await page.ProjectsAsync(RemoteMcpView.Act("account.projects", key, project) with { AccountId = account.Id }).ConfigureAwait(true) is { } conflict)
					used.Text = conflict.Projects.Count is 0 ? "No project uses it." : "Used by " + string.Join(", ", conflict.Projects);
			}, ButtonSize.Small));
			actions.Children.Add(Forms.Button("Remove", "ghost", () => RemoveAccountAsync(key, account), ButtonSize.Small));
			// A nullable bool gives three states, with null shown as "unknown".
			var signed = account.SignedIn is { } value ? value ? "signed in" : "not signed in" : "unknown";
			panel.Children.Add(Forms.ListRow(
				[Forms.Stack(2, label, Forms.Text(signed, "muted"), used), actions]));
		}
		// Choosing with no AccountId sends "use no account".
		if (server.HasAccounts && server.AssignedAccountId is not null)
			panel.Children.Add(Forms.Button("Use no account", "ghost",
				() => page.ActAsync(RemoteMcpView.Act("account.choose", key, project)), ButtonSize.Small));
		var created = new TextBox { PlaceholderText = "New account's label" };
		Avalonia.Automation.AutomationProperties.SetName(created, "New account");
		this.created = created;
		panel.Children.Add(Forms.Row([created, Forms.Button("Add account", "secondary", async () =>
		{
			// AssignTo may be null when no project is chosen. Clearing the box on success also
			// clears its dirty state.
			if (await page.ActAsync(RemoteMcpView.Act("account.create", key, project) with { Label = created.Text, AssignTo = project }).ConfigureAwait(true))
				created.Text = string.Empty;
		}, ButtonSize.Small)]));
		return panel;
	}
	/// <summary>
	/// Looks up which projects use the account first, and stops without asking if that lookup
	/// yields null. The confirmation then lists those projects. After a successful removal, the
	/// account's box stops being tracked.
	/// </summary>
	async Task RemoveAccountAsync(string key, RemoteMcpAccount account)
	{
		if (await page.ProjectsAsync(RemoteMcpView.Act("account.projects", key, project) with { AccountId = account.Id }).ConfigureAwait(true) is not { } conflict)
			return;
		var usedBy = conflict.Projects.Count is 0 ? string.Empty
			: " These projects use it: " + string.Join(", ", conflict.Projects) + ".";
		if (await page.ConfirmAsync(new("Remove account", "Remove the account " + account.Label + " and its credentials from that Harness?" + usedBy, "Remove")).ConfigureAwait(true)
			&& await page.ActAsync(RemoteMcpView.Act("account.remove", key, project) with { AccountId = account.Id }).ConfigureAwait(true))
			labels.Remove(account.Id);
	}
	/// <summary>
	/// Asks for confirmation, then closes the sheet with Complete only if the remove action
	/// succeeds.
	/// </summary>
	async Task RemoveAsync(string key)
	{
		if (!await page.ConfirmAsync(new("Remove MCP server", $"Remove {server.State.Name} from that Harness?", "Remove")).ConfigureAwait(true)) return;
		if (await page.ActAsync(RemoteMcpView.Act("remove", key, project)).ConfigureAwait(true)) sheet?.Complete();
	}
	/// <summary>
	/// Splits on '\n' only. TrimEntries strips the '\r' left over from Environment.NewLine, so
	/// "a\r\n\r\nb" becomes ["a", "b"]. Null text gives an empty list.
	/// </summary>
	static IReadOnlyList<string> Lines(string text) => (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
