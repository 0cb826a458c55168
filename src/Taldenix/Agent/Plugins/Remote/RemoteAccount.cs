/*
 * Runs operator requests that read, watch, sign in and sign out a plugin's accounts, sign the
 * agent's own account out, or restart the host, replying to each over the link. A watch is stored
 * under its sender and plugin in a dictionary guarded by a lock. Unwatch, a new watch for the same
 * key, a sender's disconnect and disposal each take entries out under the lock and dispose them
 * outside it. Start must run before disconnects end watches, and DisposeAsync unhooks that and
 * ends whatever remains. Sign-out and restart reply first and then run in the background.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Runs an operator's requests for accounts and sign-ins and sends
/// changes to whoever is watching a plugin's accounts.</summary>
internal sealed class RemoteAccount(
    IHostAdministration administration, ITaldenixAccount account,
    RemoteSignIns signIns, RemoteLink link, ILogger logger) : IAsyncDisposable
{
    /// <summary>
    /// Holds the same seven types as the switch in HandleAsync, so Handles is true just for
    /// requests that will not reach its default branch; ordinal comparison makes case matter.
    /// </summary>
    private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
        "accounts.watch", "accounts.unwatch", "accounts.read",
        "accounts.signin", "accounts.signout",
        "account.signout", "host.restart"
    };

    private readonly object gate = new();
    /// <summary>
    /// Keyed by sender and plugin, so an operator has at most one watch per plugin, and a second
    /// watch request for the same plugin replaces the first.
    /// </summary>
    private readonly Dictionary<(string From, string PluginId), IAsyncDisposable> watches = [];

    /// <summary>Whether a request's type is one of this handler's.</summary>
    public static bool Handles(string type) => Types.Contains(type);

    /// <summary>Starts ending watches when operators disconnect.</summary>
    public void Start() => link.ClientsChanged += OnClientsChanged;

    /// <summary>Runs one request and replies.</summary>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "accounts.watch":
                await WatchAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;
            case "accounts.unwatch":
                // Replies ok even when no watch existed, since EndAsync does nothing for a missing
                // key.
                await EndAsync(from, message.Read<RemoteAccountsUnwatch>().PluginId).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;
            case "accounts.read":
                var read = message.Read<RemoteAccountsRead>();
                // A one-time read: the inventory goes back as an "accounts" message tied to the
                // request id, and no watch is kept.
                await link.SendAsync(from, "accounts",
                    Accounts(read.PluginId, await administration.ReadPluginAccountsAsync(read.PluginId, read.ProjectId,
                        cancellationToken).ConfigureAwait(false)), replyTo: message.Id,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                break;
            case "accounts.signin":
                var signIn = message.Read<RemoteAccountSignIn>();
                await signIns.StartAsync(from, message,
                    async (presenter, token) =>
                    {
                        // The callback reports success only once the plugin sign-in returns
                        // without throwing.
                        await administration.SignInPluginAccountAsync(signIn.PluginId, signIn.Key,
                            signIn.ProjectId, presenter, token).ConfigureAwait(false);
                        return new RemoteSignInOutcome(true, false, string.Empty);
                    }, cancellationToken).ConfigureAwait(false);
                break;
            case "accounts.signout":
                // Sign-out reads the same body shape as sign-in: plugin, account key and project.
                var signOut = message.Read<RemoteAccountSignIn>();
                await administration.SignOutPluginAccountAsync(signOut.PluginId, signOut.Key, signOut.ProjectId,
                    cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;
            case "account.signout":
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                // After the reply is on its way.
                RunAfterReply("sign-out", () => account.SignOutAsync(CancellationToken.None));
                break;
            case "host.restart":
                // Resolved before replying, while the sender is still listed; when Find returns
                // null the raw id is used instead.
                var requester = link.Find(from)?.Name ?? from;
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                // After the reply is on its way: the restart tears this connection down.
                RunAfterReply("restart",
                    () => administration.RestartAsync("Restart requested from " + requester));
                break;
            default:
                throw new ArgumentException(
                    $"The request type {message.Type} is not an account request.");
        }
    }

    /// <summary>Ends every watch this handler started.</summary>
    public async ValueTask DisposeAsync()
    {
        // Unhooked first, and the watches are taken under the lock, because each disposal is
        // awaited and must not run while the lock is held.
        link.ClientsChanged -= OnClientsChanged;
        IAsyncDisposable[] active;
        lock (gate)
        {
            active = watches.Values.ToArray();
            watches.Clear();
        }
        foreach (var watch in active)
            await EndQuietlyAsync(watch).ConfigureAwait(false);
    }

    /// <summary>The wire body for a plugin's account inventory.</summary>
    internal static RemoteAccounts Accounts(string pluginId,
        IReadOnlyList<PluginAccountView> accounts)
        => new(pluginId, [.. accounts.Select(view => new RemotePluginAccount(view.Key,
            view.DisplayName, view.Provider, view.Scope, view.Group, view.UserSignedInAt,
            view.ProjectSignedInAt, view.UserOperation, view.ProjectOperation))]);

    /// <summary>
    /// If WatchPluginAccountsAsync throws, nothing is stored and no ok is sent.
    /// </summary>
    private async Task WatchAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        var watch = message.Read<RemoteAccountsRead>();
        // Each send uses the token it is handed rather than the request's, because the watch
        // outlives this request.
        var events = new RemoteEventGate((body, token) =>
            link.SendAsync(from, "accounts", body, cancellationToken: token));
        var accountWatch = await administration.WatchPluginAccountsAsync(watch.PluginId, watch.ProjectId,
            (accounts, token) => events.SendAsync(Accounts(watch.PluginId, accounts), token),
            cancellationToken).ConfigureAwait(false);
        IAsyncDisposable? replaced;
        lock (gate)
        {
            // The new watch is in place before the replaced one is disposed, outside the lock.
            watches.Remove((from, watch.PluginId), out replaced);
            watches[(from, watch.PluginId)] = accountWatch;
        }
        if (replaced is not null)
            await EndQuietlyAsync(replaced).ConfigureAwait(false);
        await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
        // Only now: the reply reaches the operator before the first inventory.
        await events.OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task EndAsync(string from, string pluginId)
    {
        IAsyncDisposable? watch;
        lock (gate)
            watches.Remove((from, pluginId), out watch);
        if (watch is not null)
            await EndQuietlyAsync(watch).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: with watches (A, p1) and (B, p1) and only A still connected, (B, p1) is removed and
    /// disposed. Disposal is not awaited because the event handler is synchronous; EndQuietlyAsync
    /// swallows failures, so the discarded tasks never fault.
    /// </summary>
    private void OnClientsChanged()
    {
        var connected = new HashSet<string>(
            link.Clients.Select(client => client.ClientId));
        IAsyncDisposable[] ended;
        lock (gate)
        {
            // Copied to an array first because the dictionary cannot be changed while its keys are
            // being enumerated.
            var dead = watches.Keys.Where(key => !connected.Contains(key.From)).ToArray();
            ended = [.. dead.Select(key => watches[key])];
            foreach (var key in dead)
                watches.Remove(key);
        }
        foreach (var watch in ended)
            _ = EndQuietlyAsync(watch);
    }

    /// <summary>
    /// Task.Run returns at once, so the handler never waits on the operation; any failure apart
    /// from OutOfMemoryException is logged as a warning naming the operation.
    /// </summary>
    private void RunAfterReply(string operation, Func<Task> run)
        => _ = Task.Run(async () =>
        {
            try
            {
                await run().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                RemoteLog.Warning(logger, "The remote " + operation + " failed", ex);
            }
        }, CancellationToken.None);

    /// <summary>
    /// Swallowing failures lets the loops in DisposeAsync and OnClientsChanged end every other
    /// watch even when one disposal throws.
    /// </summary>
    private static async Task EndQuietlyAsync(IAsyncDisposable watch)
    {
        try
        {
            await watch.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private Task OkAsync(string to, RemoteMessage request, CancellationToken cancellationToken)
        => link.SendAsync(to, "ok", RemoteEmpty.Value, replyTo: request.Id,
            cancellationToken: cancellationToken);
}
