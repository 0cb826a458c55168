/*
 * Shows one account's usage limits as a small ring button whose flyout lists details and allowance
 * rows. When the inference view reports a change, ReadAsync finds the usage row for the current
 * connection id. If the account or that row's configuration version differs from the last read, it
 * closes the flyout and requests a usage refresh. Render turns the row into the ring, tooltip,
 * button states and detail lines. Allowances builds uniquely keyed rows from quotas and credits so
 * KeyedViews can reuse them. RefreshQuotaAsync only requests new usage; what is shown comes from
 * the next read.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Inference;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Inference;

/// <summary>One account's observed limits behind a small automatic meter.</summary>
public sealed class AccountQuota : Watching<AccountQuota.Shown>
{
	/// <summary>The complete visual result of one publication.</summary>
	/// <param name="ConnectionId">The selected account, when inference model data can name one.</param>
	/// <param name="Row">The captured account usage.</param>
	public sealed record Shown(
		string? ConnectionId,
		InferenceAccountUsageRow? Row);

	private readonly IInferenceView inference;
	private readonly ICoreInference accounts;
	private readonly Button button;
	private readonly QuotaRing ring;
	private readonly KeyedViews<string, Allowance, AllowanceView> allowanceViews;
	private readonly StackPanel details;
	private readonly Flyout flyout;
	private readonly Button refresh;
	private readonly TextBlock title;
	private readonly TextBlock updating;
	private readonly TextBlock diagnostic;
	private readonly TextBlock observed;
	private readonly TextBlock plan;
	private readonly StackPanel allowances;
	/// <summary>
	/// connectionId is the public selection; selected and version record what ReadAsync last saw,
	/// so each change of account or configuration version triggers one refresh.
	/// </summary>
	private string? connectionId;
	private string? selected;
	private string? version;

	/// <summary>Creates a quota meter with no selected account.</summary>
	/// <param name="inference">The UI containment that owns model and account data.</param>
	/// <param name="accounts">The account command source that refreshes stale usage.</param>
	public AccountQuota(
		IInferenceView inference,
		ICoreInference accounts)
	{
		ring = new QuotaRing();
		button = new Button { Content = ring };
		button.Classes.Add("ghost");
		button.Classes.Add("xs");
		button.Classes.Add("account-quota");
		AutomationProperties.SetName(
			button,
			"Account quota");
		refresh = Button(
			"Refresh",
			"ghost",
			RefreshQuotaAsync,
			ButtonSize.Small);
		var actions = new DockPanel();
		DockPanel.SetDock(
			refresh,
			Dock.Right);
		actions.Children.Add(
			refresh);
		actions.Children.Add(
			title = new TextBlock
			{
				FontWeight = Avalonia.Media.FontWeight.SemiBold,
				VerticalAlignment = VerticalAlignment.Center
			});
		updating = Text(
			"Updating quota…");
		diagnostic = Text(string.Empty);
		observed = Text(
			string.Empty,
			"quota-observed");
		plan = Text(string.Empty);
		// Rows are matched by Allowance.Key: an existing AllowanceView is updated through Show,
		// and a new key creates a new view.
		allowanceViews = new KeyedViews<
			string,
			Allowance,
			AllowanceView>(
			item => item.Key,
			item => new AllowanceView(
				item),
			(view, item) => view.Show(
				item));
		allowances = new StackPanel { Spacing = 6 };
		details = new StackPanel
		{
			Spacing = 6,
			Width = 280
		};
		foreach (var child in new Control[]
		{
			actions,
			updating,
			diagnostic,
			observed,
			plan,
			allowances
		})
			details.Children.Add(
				child);
		details.Classes.Add(
			"quota-details");
		flyout = new Flyout
		{
			Placement = PlacementMode.TopEdgeAlignedRight,
			Content = new TextSelectionScope
			{
				Child = details
			}
		};
		// Each opening of the flyout requests fresh usage; the task is discarded, and
		// RefreshQuotaAsync handles its own failures.
		flyout.Opened += (_, _) =>
			RefreshQuotaAsync();
		button.Flyout = flyout;
		this.inference = inference;
		this.accounts = accounts;
		// The meter stays hidden until Render receives a row that AccountQuotaFormat.IsVisible
		// accepts.
		IsVisible = false;
		Content = button;
	}

	/// <summary>Gets or sets the account that this containment represents.</summary>
	public string? ConnectionId
	{
		get => connectionId;
		set
		{
			// Assigning the same id does nothing; a different id calls Refresh so the meter reads
			// again.
			if (connectionId == value)
				return;
			connectionId = value;
			Refresh();
		}
	}

	protected override IEnumerable<UiChangeSubscription> Owners =>
	[
		new UiChangeSubscription(
			inference.Changes.SubscribeChangesAsync)
	];

	protected override Task<Shown> ReadAsync(
		CancellationToken cancellationToken)
	{
		// The field is copied once so the lookup and the comparison below use the same id.
		var id = connectionId;
		// A null id gives a null row without reading data; an id with no matching usage entry also
		// gives null, and the first match wins.
		var row = id is null
			? null
			: inference.Current?.AccountUsage.FirstOrDefault(
				usage => usage.ConnectionId == id);
		// Example: switching from account A to B, or B's configuration version changing, closes
		// the flyout and requests a refresh; a repeat read with the same id and version does
		// neither. Clearing the id closes the flyout without a refresh.
		if (selected != id ||
			version != row?.ConfigurationVersion)
		{
			selected = id;
			version = row?.ConfigurationVersion;
			flyout.Hide();
			if (id is not null)
				RefreshQuotaAsync();
		}
		return Task.FromResult(
			new Shown(
				id,
				row));
	}

	protected override void Render(
		Shown? previous,
		Shown current)
	{
		var row = current.Row;
		var visible = AccountQuotaFormat.IsVisible(
			row);
		// An open flyout is closed whenever the row is not shown.
		if (!visible)
			flyout.Hide();
		IsVisible = visible;
		// Visibility depends only on the row, but clicking needs an account id.
		button.IsEnabled =
			current.ConnectionId is not null;
		ToolTip.SetTip(
			button,
			AccountQuotaFormat.QuotaTooltip(
				row));
		ring.Show(
			AccountQuotaFormat.Gauge(
				row?.Snapshot),
			row?.State is Sdk.AccountUsageState.Stale,
			row?.State is Sdk.AccountUsageState.Updating);
		// With no row, State is null, which matches neither value, so Refresh stays enabled.
		refresh.IsEnabled = row?.State is not (
			Sdk.AccountUsageState.Updating or
			Sdk.AccountUsageState.Unavailable);
		title.Text = row?.DisplayName ??
			"Account quota";
		updating.IsVisible = row?.State is
			Sdk.AccountUsageState.Updating;
		Line(
			diagnostic,
			row?.Diagnostic);
		// Without a snapshot, the observation and plan lines are hidden; an empty plan string is
		// hidden as well.
		var snapshot = row?.Snapshot;
		Line(
			observed,
			snapshot is null
				? null
				: AccountQuotaFormat.ObservationText(
					row));
		Line(
			plan,
			snapshot?.Plan is { Length: > 0 } value
				? value
				: null);
		// No snapshot gives an empty list, so Apply removes every row and the panel is hidden.
		var allowances = snapshot is null
			? []
			: Allowances(
				snapshot);
		allowanceViews.Apply(
			this.allowances.Children,
			allowances);
		this.allowances.IsVisible =
			allowances.Count > 0;
	}

	private static void Line(
		TextBlock line,
		string? text)
	{
		// Only null hides a line; an empty string leaves it visible with no text.
		line.IsVisible = text is not null;
		line.Text = text;
	}

	private static List<Allowance> Allowances(
		Sdk.Inference.LlmAccountUsageSnapshot snapshot)
	{
		var result = new List<Allowance>();
		var keys = new HashSet<string>();
		// Adds "+" until the key is new: three quotas with Id "x" get "quota:x", "quota:x+" and
		// "quota:x++". The prefixes stop a quota and a credit with the same id from colliding.
		string Unique(string key)
		{
			return keys.Add(key)
				? key
				: Unique(key + "+");
		}
		foreach (var quota in snapshot.Quotas)
		{
			var notes = new List<string>();
			// Notes appear in this order: meter id, state unless Unknown, then reset time in the
			// current culture's short local format.
			if (quota.MeterId is { } id)
				notes.Add(id);
			if (quota.State !=
				Sdk.Inference.LlmQuotaState.Unknown)
				notes.Add(
					quota.State.ToString());
			if (quota.ResetsAt is { } reset)
				notes.Add(
					$"Resets {reset.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}");
			// The title falls back to the Id, and the amount is the remaining text followed by the
			// estimate marker.
			result.Add(
				new Allowance(
					Unique(
						"quota:" +
							quota.Id),
					quota.DisplayName ?? quota.Id,
					AccountQuotaFormat.Remaining(
						quota) +
						AccountQuotaFormat.Estimate(
							quota.IsApproximate),
					new ShownList<string>(notes)));
		}
		// Credits are listed after all quotas, each with one expiry note or none.
		foreach (var credit in
			snapshot.Credits)
			result.Add(
				new Allowance(
					Unique(
						"credit:" +
							credit.Id),
					credit.DisplayName ??
						credit.Id,
					AccountQuotaFormat.Credit(
						credit) +
						AccountQuotaFormat.Estimate(
							credit.IsApproximate),
					new ShownList<string>(
						credit.ExpiresAt is { } expires
							? [
								$"Expires {expires.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}"
							]
							: Array.Empty<string>())));
		return result;
	}

	/// <summary>One complete allowance result.</summary>
	/// <param name="Key">The stable row identity.</param>
	/// <param name="Title">The visible allowance name.</param>
	/// <param name="Amount">The visible remaining amount.</param>
	/// <param name="Notes">The remaining secondary lines.</param>
	public sealed record Allowance(
		string Key,
		string Title,
		string Amount,
		ShownList<string> Notes);

	/// <summary>The reusable presentation of one allowance row.</summary>
	private sealed class AllowanceView : StackPanel
	{
		private readonly TextBlock name =
			new()
			{
				FontWeight =
					Avalonia.Media.FontWeight.SemiBold
			};

		private readonly TextBlock amount =
			Text(string.Empty);

		private readonly StackPanel notes =
			new() { Spacing = 1 };

		/// <summary>
		/// The last notes list that was rendered; it lets Show skip rebuilding the notes.
		/// </summary>
		private ShownList<string>? notesShown;

		internal AllowanceView(
			Allowance item)
		{
			Spacing = 1;
			Children.Add(name);
			Children.Add(amount);
			Children.Add(notes);
			Show(item);
		}

		internal void Show(
			Allowance item)
		{
			name.Text = item.Title;
			amount.Text = item.Amount;
			// The note lines are rebuilt only when item.Notes is not equal to the last list shown
			// or the child count no longer matches it.
			if (item.Notes == notesShown &&
				notes.Children.Count ==
					item.Notes.Count)
				return;
			notesShown = item.Notes;
			notes.Children.Clear();
			foreach (var value in item.Notes)
				notes.Children.Add(
					Text(
						value,
						"muted"));
		}
	}

	private async Task RefreshQuotaAsync()
	{
		// The id is captured before the await so that the request names the account that was
		// current when it started.
		var id = connectionId;
		if (id is null)
			return;
		// Disposal is ignored without logging, and cancellation is rethrown. Any other failure is
		// logged at debug level as its exception shape only, so a failed refresh never reaches the
		// UI.
		try
		{
			await accounts
				.RefreshAccountUsageAsync(
					id,
					false,
					CancellationToken.None);
		}
		catch (ObjectDisposedException)
		{
		}
		catch (Exception cause) when (
			cause is not OperationCanceledException)
		{
			Log.Debug(
				"Quota refresh unavailable {Shape}",
				ExceptionLogText.Shape(
					cause));
		}
	}
}
