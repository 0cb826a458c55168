/*
 * A settings panel shows the operator's broker account and lets them change the broker address,
 * sign in through an identity provider, or sign out. InitializeAsync refreshes the broker view,
 * Owners subscribes to broker changes, ReadAsync fetches the current view, and Render redraws it.
 * Draw recomputes every control's visibility and enabled state from the view, the provider list
 * and two flags, so handlers only change fields and then call Draw. Button actions go through
 * RunAsync, which marks the section busy and turns failures into the problem text.
 */
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.OAuthBroker.Client;
using Serilog;
using Taldenix.Agent.Host.Core.OAuth;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Security;

/// <summary>
/// The Taldenix account under Settings › Security: the broker that signs the
/// operator in, completes plugin sign-ins through the broker, and keeps the
/// operator's encryption key. An operator who runs their own broker types its address.
/// </summary>
public sealed class BrokerAccountSection : Watching<BrokerAccountSection.Shown>
{
    public sealed record Shown(BrokerAccountView View);

    readonly ShellContext shell;
    readonly TextBox url = new();
    readonly TextBlock status = Forms.Text(string.Empty, "broker-account-status");
    readonly TextBlock server = Forms.Text(string.Empty, "settings-note");
    readonly Button use;
    readonly Button change;
    readonly StackPanel address;
    readonly WrapPanel signIn = Forms.Row();
    readonly Button signOut;
    readonly TextBlock problem = Forms.Text(string.Empty, "error");

    /// <summary>
    /// Stays null until the first read; while it is null, Draw hides the status, Use and sign-in
    /// controls.
    /// </summary>
    BrokerAccountView? view;
    /// <summary>
    /// Null means no provider list has been loaded for the current broker, so Draw shows a single
    /// "Sign in…" button in its place.
    /// </summary>
    IReadOnlyList<IdentityProviderInfo>? providers;
    /// <summary>
    /// working is true only while RunAsync runs an action; changing shows the address editor
    /// instead of the Change button.
    /// </summary>
    bool working;
    bool changing;

    public BrokerAccountSection(ShellContext shell)
    {
        this.shell = shell;

        use = Forms.Button("Use this broker", "secondary", SaveBrokerAsync, ButtonSize.Small);
        use.VerticalAlignment = VerticalAlignment.Bottom;
        signOut = Forms.Button("Sign out", "secondary", SignOutAsync, ButtonSize.Small);
        signOut.Name = CoreLayout.Anchor("Sign out");

        // Only sets the flag. It is cleared again after a save or when a read finds a different
        // broker.
        change = Forms.Button("Change", "secondary", () =>
        {
            changing = true;
            Draw();
        }, ButtonSize.Small);

        // Re-evaluated on each keystroke so Use appears as soon as the text differs from the
        // current broker.
        url.TextChanged += (_, _) => ShowUse();
        AutomationProperties.SetName(url, "Sign-in server");

        Grid addressBar = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        addressBar.Children.Add(Forms.Field("Sign-in server", url));
        Grid.SetColumn(use, 1);
        addressBar.Children.Add(use);
        address = Forms.Stack(6,
            addressBar,
            Forms.Text("Your broker signs you in, completes plugin sign-ins and keeps your encryption key. Use your own broker's HTTPS address to self-host. Each broker keeps its own sign-in.", "note"));

        // The server row keeps its place once signed in, even while the address is being changed.
        WrapPanel serverRow = Forms.Row(server, change);
        serverRow.Name = CoreLayout.Anchor("Sign-in server");

        signIn.Classes.Add("broker-account-providers");
        TextBlock heading = Forms.Heading("Taldenix account");
        heading.Name = CoreLayout.Anchor("Taldenix account");
        StackPanel panel = Forms.Stack(9, heading,
            status, serverRow, address, signOut, signIn, problem);
        panel.Classes.Add("settings-form");
        Content = panel;
    }

    /// <summary>
    /// Also counts an operation reported in the view, so buttons stay disabled while the broker
    /// account is busy even if this section started nothing.
    /// </summary>
    bool Busy => working || view?.Operation != null;

    BrokerAccount Broker => shell.Get<BrokerAccount>();

    protected override Task InitializeAsync(CancellationToken cancellationToken) => Broker.RefreshViewAsync(cancellationToken);

    protected override IEnumerable<UiChangeSubscription> Owners => [new(Broker.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        BrokerAccountView current = await Broker.GetViewAsync(cancellationToken);
        // Resets only on the first read or a broker change, so an unsaved typed address survives
        // ordinary status updates.
        if (view == null || view.Broker != current.Broker)
        {
            url.Text = current.Broker?.AbsoluteUri.TrimEnd('/');
            providers = null;
            changing = false;
        }
        view = current;
        return new(current);
    }

    protected override void Render(Shown previous, Shown current) => Draw();

    void Draw()
    {
        url.IsEnabled = !Busy;
        address.IsVisible = changing;
        change.IsVisible = !changing;
        change.IsEnabled = !Busy;
        ShowUse();
        status.IsVisible = view != null;
        server.Text = view?.Broker == null ? string.Empty : "Sign-in server: " + view.Broker.Host;

        // Pending accounts can sign out as well, since they already hold an account id.
        signOut.IsVisible = view?.Status is BrokerAccountStatus.Approved or BrokerAccountStatus.Pending;
        signOut.IsEnabled = !Busy;

        signIn.Children.Clear();
        // Shown for every status except Approved, Disabled included.
        signIn.IsVisible = view != null && view.Status != BrokerAccountStatus.Approved;
        if (view != null)
        {
            status.Text = Status(view);
            if (providers == null)
            {
                signIn.Children.Add(Forms.Button("Sign in…", "secondary", LoadProvidersAsync, ButtonSize.Small, !Busy));
            }
            else
            {
                foreach (IdentityProviderInfo provider in providers)
                {
                    signIn.Children.Add(Forms.Button(
                        $"Sign in with {provider.DisplayName}",
                        "primary",
                        () => RunAsync(async () => view = await Broker.SignInAsync(provider.Id)),
                        ButtonSize.Small,
                        !Busy));
                }
            }
        }

        // Visibility follows the text, which RunAsync clears and SaveBrokerAsync or a failure
        // fills.
        problem.IsVisible = !string.IsNullOrEmpty(problem.Text);
    }

    void ShowUse()
    {
        use.IsVisible = view != null && !string.Equals(
            url.Text?.Trim().TrimEnd('/'), view.Broker?.AbsoluteUri.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        use.IsEnabled = !Busy;
    }

    async Task SaveBrokerAsync()
    {
        // A null result shows the message without entering RunAsync, so nothing is marked busy.
        Uri? address = CoreSettings.ParseBrokerUrl(url.Text);
        if (address == null)
        {
            problem.Text = "Enter the broker's HTTPS address, such as https://sign-in.example.";
            Draw();
            return;
        }
        await RunAsync(async () =>
        {
            await shell.Get<CoreSettings>().SetBrokerUrlAsync(address);
            // The view is already updated here, so ReadAsync will not see a broker change;
            // providers and changing must be reset in this block instead.
            view = await Broker.GetViewAsync();
            providers = null;
            changing = false;
        });
    }

    Task LoadProvidersAsync() => RunAsync(async () =>
    {
        // Only reachable through the button Draw adds when view is non-null.
        AuthProvidersResponse list = await Broker.GetIdentityProvidersAsync(view!.Broker);
        providers = list.Providers;
    });

    Task SignOutAsync() => RunAsync(async () =>
    {
        await Broker.SignOutAsync();
        // Rereading right away lets Draw show the signed-out status without waiting for a change
        // notification.
        view = await Broker.GetViewAsync();
    });

    async Task RunAsync(Func<Task> action)
    {
        working = true;
        // Clears the previous failure so it does not linger while a new action runs.
        problem.Text = null;
        Draw();
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here; it propagates after finally clears working, and the
            // closing Draw is skipped.
            Log.Error(exception, "Broker account action failed");
            // Broker refusals show the broker's error code before its message; other failures show
            // only their message.
            problem.Text = exception is BrokerException failure
                ? $"The broker refused ({failure.Error}). {failure.Message}"
                : exception.Message;
        }
        finally
        {
            working = false;
        }
        Draw();
    }

    static string Status(BrokerAccountView view)
    {
        string text = view.Status switch
        {
            BrokerAccountStatus.Approved => view.Label is { } label
                ? "Signed in as " + label + "."
                : "Signed in.",
            BrokerAccountStatus.Pending => "Signed in as " + view.AccountId + ". The account waits for the broker operator's approval.",
            BrokerAccountStatus.Disabled => "The broker operator disabled this account.",
            _ => "Not signed in. Plugin sign-ins need a signed-in Taldenix account.",
        };
        // Appends the running operation, for example an Approved label "ops" with operation
        // "Refreshing" gives "Signed in as ops. Refreshing…".
        return text + (view.Operation is { } busy ? " " + busy + "…" : string.Empty);
    }
}
