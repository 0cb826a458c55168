/*
 * Shows a plugin's accounts and their sign-in state, with Sign in and Sign out controls, for a
 * detail panel working over the remote link. Its start and load overrides send "accounts.watch"
 * and "accounts.read" with the plugin id and the chosen project. Every snapshot, whether from the
 * read or from an "accounts" event for this plugin, rebuilds the body from scratch. Choosing
 * another project stores it, ends the current watch and starts a new one, so later snapshots
 * follow that project.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>A plugin detail panel's accounts section over the open
/// connection: the agent's accounts and whether each is signed in, with
/// Sign-in and Sign-out on its User and Project accounts. The section
/// stays hidden while the plugin has no accounts; project accounts get a
/// project picker among the back end's projects.</summary>
internal sealed class RemoteAccountsView : RemoteOwnerView
{
    private readonly string pluginId;
    private readonly IReadOnlyList<RemoteConfigProject> projects;
    /// <summary>
    /// Null means no project is chosen; project-scoped accounts then show a hint in place of their
    /// buttons.
    /// </summary>
    private Guid? project;

    /// <summary>Creates the section.</summary>
    public RemoteAccountsView(RemoteServices services, IPluginUi ui, string pluginId,
        IReadOnlyList<RemoteConfigProject> projects) : base(services, ui)
    {
        this.pluginId = pluginId;
        this.projects = projects;
        IsVisible = false;
    }

    /// <summary>Watches this plugin's accounts.</summary>
    protected override Task StartAsync()
        => WatchAsync("accounts.watch",
            new RemoteAccountsRead(pluginId, project), "accounts.unwatch",
            new RemoteAccountsUnwatch(pluginId), "accounts");

    /// <summary>Reads this plugin's accounts.</summary>
    protected override async Task LoadAsync()
    {
        var snapshot = await RequestAsync<RemoteAccounts>("accounts.read",
            new RemoteAccountsRead(pluginId, project), "accounts").ConfigureAwait(true);
        // A null snapshot leaves the section as it was.
        if (snapshot is not null) Render(snapshot);
    }

    /// <summary>Handles a change to this plugin's accounts.</summary>
    protected override void OnOwnerEvent(RemoteMessage message)
    {
        if (message.Type != "accounts") return;
        var snapshot = message.Read<RemoteAccounts>();
        // Snapshots for other plugin ids are ignored.
        if (snapshot is not null && snapshot.PluginId == pluginId) Render(snapshot);
    }

    private void Render(RemoteAccounts accounts)
    {
        // The body is cleared even for an empty list, so old rows disappear when the accounts drop
        // to zero.
        IsVisible = accounts.Accounts.Count > 0;
        Body.Children.Clear();
        if (accounts.Accounts.Count == 0) return;
        Body.Children.Add(RemoteLayout.Section("Accounts"));
        // The picker appears only when some account is not user-scoped and at least one project
        // exists.
        if (accounts.Accounts.Any(account => account.Scope != "user")
            && projects.Count > 0)
        {
            var choices = new AvaloniaList<(string Value, string Caption)>
                { (string.Empty, "No project") };
            choices.AddRange(projects.Select(item => (item.ProjectId.ToString(), item.Name)));
            Body.Children.Add(RemoteLayout.Field("Project",
                Forms.Select(choices, project?.ToString() ?? string.Empty,
                    chosen => _ = ChooseProjectAsync(Guid.TryParse(chosen, out var id) ? id : null))));
        }
        foreach (var account in accounts.Accounts)
        {
            var row = RemoteLayout.Lines(
                account.DisplayName + " · " + account.Provider);
            row.Margin = new Thickness(10, 3);
            // Scope "project" gets only the project layer and "user" only the every-project layer;
            // any other scope value gets both.
            if (account.Scope != "project")
                row.Children.Add(Layer(account, "Every project", account.UserSignedInAt,
                    account.UserOperation, null));
            if (account.Scope != "user")
                row.Children.Add(project is { } chosen
                    ? Layer(account, "This project", account.ProjectSignedInAt,
                        account.ProjectOperation, chosen)
                    : RemoteLayout.Detail("Choose a project to sign its account in."));
            Body.Children.Add(row);
        }
    }

    /// <summary>
    /// An operation in progress outranks the sign-in time in the status text. Sign in is enabled
    /// only while the operation is "None", and Sign out also needs a sign-in time. projectId is
    /// null for the every-project layer.
    /// </summary>
    private StackPanel Layer(RemotePluginAccount account, string label,
        DateTimeOffset? signedInAt, string operation, Guid? projectId)
    {
        var state = operation switch
        {
            "SigningIn" => "signing in",
            "SigningOut" => "signing out",
            _ => signedInAt is { } at
                ? "signed in " + at.ToLocalTime()
                    .ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                : "not signed in"
        };
        var field = new RemoteSignInField(Services);
        // The same body serves sign-in and sign-out, so both act on one account and project.
        var request = new RemoteAccountSignIn(pluginId, account.Key, projectId);
        var signIn = PanelParts.RowButton("Sign in",
            () => field.RunAsync("accounts.signin", request));
        signIn.IsEnabled = operation == "None";
        var signOut = PanelParts.RowButton("Sign out", async () =>
        {
            // A confirmation marked destructive must be accepted before the sign-out request is
            // sent.
            if (await Ui.ConfirmAsync(new(
                    "Sign out", "Sign " + account.DisplayName + " out on that Harness?",
                    "Sign out", Destructive: true))
                .ConfigureAwait(true))
                await ChangeAsync("accounts.signout", request).ConfigureAwait(true);
        });
        signOut.IsEnabled = operation == "None" && signedInAt is not null;
        var status = PanelParts.Detail();
        status.Text = label + ": " + state;
        return Forms.Stack(0, RemoteLayout.Nested(PanelParts.FlatRow(status, signIn, signOut)),
            field);
    }

    private async Task ChooseProjectAsync(Guid? chosen)
    {
        // Set before the watch restarts, so the new watch request carries the new project; the old
        // watch ends first.
        project = chosen;
        await EndWatchAsync().ConfigureAwait(true);
        await StartAsync().ConfigureAwait(true);
    }
}
