/*
 * Shows authentication server accounts, each with approve, deny and disable buttons. StartAsync
 * subscribes with the watch and unwatch message pair, and LoadAsync reads the current state. Both
 * the read reply and each "authserver" event go through Render, which rebuilds the whole body. A
 * button sends an act request and only reports an error, without redrawing anything itself.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteAuthServerView : RemoteOwnerView
{
    public RemoteAuthServerView(RemoteServices services, IPluginUi ui) : base(services, ui)
    {
    }
    protected override Task StartAsync() => WatchAsync("authserver.watch", RemoteEmpty.Value, "authserver.unwatch", RemoteEmpty.Value, "authserver");
    protected override async Task LoadAsync()
    {
        var server = await RequestAsync<RemoteAuthServer>("authserver.read", RemoteEmpty.Value, "authserver").ConfigureAwait(true);
        if (server != null) Render(server);
    }
    protected override void OnOwnerEvent(RemoteMessage message)
    {
        // Events of any other type are ignored.
        if (message.Type == "authserver") Render(message.Read<RemoteAuthServer>());
    }
    private void Render(RemoteAuthServer server)
    {
        Body.Children.Clear();
        // While Loading is true the broker text is hidden; once loaded, a null broker reads "No
        // authentication server."
        Body.Children.Add(PanelParts.Status(!server.Loading ? (server.Broker ?? "No authentication server.") : "Loading the accounts…"));
        if (server.Error != null) Body.Children.Add(PanelParts.Status(server.Error));
        foreach (var account in server.Accounts)
        {
            // An account listed in Busy gets all three of its buttons disabled.
            var busy = server.Busy.Contains(account.AccountId);
            var actions = new List<Control>();
            foreach (var (action, label) in new[] { ("approve", "Approve"), ("deny", "Deny"), ("disable", "Disable") })
            {
                var button = PanelParts.RowButton(label, () => ActAsync(account, action));
                button.IsEnabled = !busy;
                actions.Add(button);
            }

            var lines = RemoteLayout.Lines(
                (account.Label ?? account.AccountId) + " · " + account.Provider,
                account.Status + (account.Administrator ? " · administrator" : string.Empty));
            Body.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(lines, actions.ToArray()), lines));
        }
    }
    private async Task ActAsync(RemoteAuthServerAccount account, string action)
    {
        var result = await RequestAsync<RemoteAuthServerActed>(
            "authserver.act", new RemoteAuthServerAct(account.AccountId, action, account.Revision), "authserver.acted").ConfigureAwait(true);
        // Only an error is shown; a null reply or a reply without an error changes nothing.
        if (result?.Error is { } message) Say(message);
    }
}
