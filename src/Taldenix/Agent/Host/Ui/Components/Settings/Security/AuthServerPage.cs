/*
 * Shows the auth server's accounts with Approve, Deny and Disable actions. InitializeAsync opens
 * the account manager's list, ReadAsync wraps the manager's current View in a Shown record, and
 * Render rebuilds the whole panel from that snapshot. Render stores the snapshot in a field before
 * building rows, because Row reads the busy set from it. Approve acts at once, while Deny and
 * Disable go through a confirmation dialog first, and both pass the revision the row showed.
 * Detaching from the visual tree closes the list, and only when InitializeAsync opened it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.OAuthBroker.Client;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Security;

/// <summary>
///     The Auth Server page's accounts panel: the pending and known accounts with
///     Approve, Deny, and Disable actions. The account list is opened in
///     <c>InitializeAsync</c> and closed when the page leaves the visual tree.
/// </summary>
public sealed class AuthServerPage : Watching<AuthServerPage.Shown>
{
    /// <summary>
    /// Services are looked up through this on each use, so Accounts and the modal layer are never
    /// cached.
    /// </summary>
    private ShellContext shell;
    /// <summary>
    /// Starts as AuthServerView.Empty and is replaced on each Render, so Row sees the same snapshot
    /// the panel is built from.
    /// </summary>
    private AuthServerView view;
    /// <summary>
    /// Set only after Open returns. If Open throws, this stays false and detaching skips
    /// CloseAsync.
    /// </summary>
    private bool opened;

    public AuthServerPage(ShellContext shell)
    {
        this.shell = shell;
        view = AuthServerView.Empty;
    }

    private AuthServerAccountManager Accounts => shell.Get<AuthServerAccountManager>();

    protected override Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Open runs before the flag is set, so a failed open is never paired with a close.
        Accounts.Open();
        opened = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The base class gets one subscription, which is the manager's change feed.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners => [new(Accounts.SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Reads synchronously and does not use the cancellation token.
        return Task.FromResult(new Shown(Accounts.View));
    }

    protected override void Render(Shown previous, Shown current)
    {
        view = current.View;

        StackPanel panel = Forms.Stack(9,
            Forms.Text("New sign-ins wait as Pending until you approve them. Denying or disabling an account "
                       + "stops its broker access; an app it already unlocked keeps working until it shuts down.",
                "note"));
        panel.Classes.Add("settings-form");
        // The loading note appears only while nothing is listed yet. A reload with accounts
        // already present keeps showing them with no note.
        if (view.Loading && view.Accounts.IsEmpty)
        {
            panel.Children.Add(Forms.Text("Loading accounts…", "note"));
        }

        StackPanel rows = Forms.Stack(4);
        foreach (AccountRow row in view.Accounts)
        {
            rows.Children.Add(Row(row));
        }

        panel.Children.Add(rows);
        // An error is added below the rows, so accounts stay visible alongside it.
        if (view.Error is { } error)
        {
            panel.Children.Add(Forms.Text(error, "error"));
        }

        // The previous snapshot is not used. Each render replaces the content completely.
        Content = panel;
    }

    protected override async void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // A page that detaches before the list was opened has nothing to close.
        if (!opened)
        {
            return;
        }

        // Cleared before the await, so a later detach during or after closing returns early
        // instead of closing twice.
        opened = false;
        try
        {
            await Accounts.CloseAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // This handler is async void, so the exception is logged here instead of escaping.
            // OperationCanceledException is not caught.
            Log.Error(exception, "The auth server account list did not close");
        }
    }

    private Avalonia.Controls.Border Row(AccountRow row)
    {
        // A missing label falls back to the account id. The creation time is shown in local time
        // as a short date in the current culture.
        StackPanel details = Forms.Stack(0,
            Forms.Text(row.Label ?? row.AccountId),
            Forms.Text(
                $"{row.Provider} · {row.AccountId} · since {row.CreatedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)}"
                + (row.Administrator ? " · administrator" : string.Empty),
                "note"));
        details.Classes.Add("account-details");

        WrapPanel actions = Forms.Row();
        actions.Classes.Add("account-actions");
        // A busy account shows a disabled "Working…" button whatever its status. Statuses other
        // than Pending and Active get no action buttons.
        if (view.Busy.Contains(row.AccountId))
        {
            actions.Children.Add(Forms.Button("Working…", "primary", () => Task.CompletedTask,
                size: ButtonSize.Small, enabled: false));
        }
        else if (row.Status is AccountStatus.Pending)
        {
            actions.Children.Add(Forms.Button("Approve", "primary",
                () => ActAsync(row, AuthServerAction.Approve), size: ButtonSize.Small));
            actions.Children.Add(Forms.Button("Deny", "secondary",
                () => ConfirmAsync(row, AuthServerAction.Deny), size: ButtonSize.Small));
        }
        else if (row.Status is AccountStatus.Active)
        {
            actions.Children.Add(Forms.Button("Disable", "secondary",
                () => ConfirmAsync(row, AuthServerAction.Disable), size: ButtonSize.Small));
        }

        // Details take the remaining width and the actions keep their own size on the right.
        Grid header = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        // The badge text is the lowercased enum name, for example Pending becomes "pending".
        // Active is Success, Pending is Warning, and any other status is Error.
        Badge status = new(row.Status.ToString().ToLowerInvariant(),
            row.Status is AccountStatus.Active ? BadgeVariant.Success
            : row.Status is AccountStatus.Pending ? BadgeVariant.Warning : BadgeVariant.Error);
        status.Classes.Add("account-status");
        // The badge has no column set, so it lands in the first Auto column.
        header.Children.Add(status);
        Grid.SetColumn(details, 1);
        Grid.SetColumn(actions, 2);
        header.Children.Add(details);
        header.Children.Add(actions);

        Avalonia.Controls.Border border = new() { Child = header };
        border.Classes.Add("list-row");
        border.Classes.Add("auth-account-row");
        return border;
    }

    /// <summary>
    ///     Applies the action without a dialog, handing the manager the revision the row showed.
    /// </summary>
    private Task<string?> ActAsync(AccountRow row, AuthServerAction action)
    {
        // The returned string goes back to the caller. ConfirmAsync awaits it and discards the
        // value.
        return Accounts.ActAsync(row.AccountId, action, row.Revision);
    }

    /// <summary>
    ///     Deny and disable ask for confirmation first and only act when it is given.
    /// </summary>
    private async Task ConfirmAsync(AccountRow row, AuthServerAction action)
    {
        // Item1 of the dialog result is the confirmation flag. Any action other than Deny gets the
        // Disable wording.
        bool confirmed = (await ConfirmDialog.AskAsync(shell.Get<ModalLayer>(),
            action is AuthServerAction.Deny ? "Deny this account?" : "Disable this account?",
            $"{row.Label ?? row.AccountId} ({row.AccountId}) can no longer use this broker. "
            + "Signing in again does not undo this.",
            confirmation: action is AuthServerAction.Deny ? "Deny" : "Disable")).Item1;
        if (confirmed)
        {
            // The revision used is the one captured when the row was rendered, not one read after
            // the dialog closes.
            await ActAsync(row, action);
        }
    }

    /// <param name="View">
    ///     The manager's current snapshot.
    /// </param>
    public sealed record Shown(AuthServerView View);
}
