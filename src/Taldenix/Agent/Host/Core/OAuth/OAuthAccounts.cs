/*
 * Keeps plugin OAuth sign-ins for each account at one layer: the user, or a single project. Each
 * sign-in is stored as JSON in the credential store under a name built from the plugin ID, account
 * key and layer. Signing in asks the broker for a provider session and runs the browser flow,
 * through a local loopback callback or through a broker relay when a presenter is given. It then
 * redeems the returned code with the PKCE verifier and saves the tokens. Sign-in and sign-out each
 * claim one in-flight operation per name and announce its start and end on a change feed that
 * subscribers filter. Token reads try the project layer before the user layer, and a refresh runs
 * under a per-name gate.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.OAuthBroker.Client;
using SecureStore;
using Serilog;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// The host's OAuth sign-ins for plugin accounts. Each provider sign-in runs
/// through the OAuth broker and is kept in the credential store.
/// One operation per account at a time.
/// </summary>
public sealed class OAuthAccounts : IDisposable
{
    /// <summary>
    /// Used as the deadline for both the loopback callback and the relayed callback, so a browser
    /// flow that runs longer than five minutes ends the sign-in.
    /// </summary>
    public static readonly TimeSpan SignInDeadline = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How long a fetched provider catalog is reused before GetProviderAsync fetches it again.
    /// </summary>
    private static readonly TimeSpan ProviderLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// An access token this close to its expiry is refreshed before it is handed out.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; ReadAsync and SaveAsync both
    /// use these options, so stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>One account's sign-in at one layer, as kept in the credential store.</summary>
    private sealed record StoredTokens(
        string GrantId,
        string AccessToken,
        string RefreshToken,
        DateTimeOffset ExpiresAt,
        ImmutableArray<string> Scopes,
        DateTimeOffset SignedInAt);

    /// <summary>What an account-change signal says, as the ChangeFeed carries it.</summary>
    private sealed record AccountChange(string PluginId, string Key, Guid? ProjectId);

    /// <summary>
    /// Source of the broker address, the broker client and the broker session used for every
    /// provider call.
    /// </summary>
    private readonly BrokerAccount broker;
    /// <summary>
    /// Serializes reads and refills of the providers cache, so only one catalog fetch runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim providersGate = new(1, 1);
    private readonly ICredentialStore credentials;
    private readonly IWebAccess web;
    private readonly IExternalBrowser browser;
    private readonly PluginPublicationState publication;
    private readonly ILogger logger;
    private INotifier notifier;
    private readonly TimeProvider time;
    /// <summary>
    /// One semaphore per storage name, created on first use and kept. It serializes saving,
    /// sign-out and refresh of the same name's tokens.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds each storage name that has a sign-in or sign-out in flight. Begin refuses a second
    /// entry, and the status methods report it.
    /// </summary>
    private readonly ConcurrentDictionary<string, PluginAccountOperation> operations = new(StringComparer.Ordinal);
    /// <summary>
    /// Every operation start and end, and each deletion during a refresh, is sent on this feed;
    /// ObserveAsync filters it per subscriber.
    /// </summary>
    private readonly ChangeFeed<AccountChange> changes;
    /// <summary>
    /// Null until the first catalog fetch; otherwise the broker address the catalog came from, its
    /// expiry and the catalog itself. It is replaced as a whole tuple.
    /// </summary>
    private (Uri Url, DateTimeOffset Expires, ImmutableArray<OAuthProvider> Providers)? providers;

    public OAuthAccounts(
        BrokerAccount broker,
        ICredentialStore credentials,
        IWebAccess web,
        IExternalBrowser browser,
        PluginPublicationState publication,
        ILogger logger,
        INotifier notifier,
        TimeProvider time)
    {
        // Only the broker is null-checked here; the other dependencies are stored as given.
        this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
        this.credentials = credentials;
        this.web = web;
        this.browser = browser;
        this.publication = publication;
        this.logger = logger;
        this.notifier = notifier;
        this.time = time;
        // The feed is created once per instance, so all subscriptions and notifications of this
        // instance share it.
        changes = new ChangeFeed<AccountChange>("Accounts.Changed", nameof(OAuthAccounts), logger);
    }

    /// <summary>
    /// Calls back whenever any account of the plugin changes, until the
    /// returned subscription is disposed.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeAsync(
        string pluginId,
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default) =>
        ObserveAsync(change => change.PluginId == pluginId, changed, cancellationToken);

    /// <summary>Observes one account at exactly one layer.</summary>
    internal ValueTask<IAsyncDisposable> SubscribeAsync(
        string pluginId,
        string key,
        Guid? projectId,
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken) =>
        ObserveAsync(
            change => change.PluginId == pluginId
                && change.Key == key
                && change.ProjectId == projectId,
            changed,
            cancellationToken);

    /// <summary>
    /// Wraps the callback in an observation and binds it to a feed subscription whose handler
    /// forwards only changes that match. It then triggers one call at once, so a subscriber hears
    /// from it before any change arrives.
    /// </summary>
    private async ValueTask<IAsyncDisposable> ObserveAsync(
        Func<AccountChange, bool> matches,
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken)
    {
        // Checked before anything subscribes, so a null callback leaves no subscription behind.
        ArgumentNullException.ThrowIfNull(changed);
        AccountObservation observer = new(changed, logger);
        // The handler captures the observer, so Bind must link the feed subscription to the same
        // object that is returned and later disposed.
        observer.Bind(await changes.SubscribeAsync(
            (change, _) => matches(change) ? observer.NotifyAsync() : ValueTask.CompletedTask,
            cancellationToken).ConfigureAwait(false));
        // The initial call is started and its task discarded, so SubscribeAsync returns without
        // waiting for the callback to finish.
        _ = observer.NotifyAsync().AsTask();
        return observer;
    }

    /// <summary>
    /// Validates the layer, then reads exactly that layer with no fallthrough to the user account.
    /// It reports when that layer was signed in and any operation in flight.
    /// </summary>
    internal async Task<PluginAccountStatus> GetStatusAsync(
        string pluginId,
        AccountDeclaration account,
        Guid? projectId,
        CancellationToken cancellationToken)
    {
        CheckLayer(pluginId, account, projectId);
        string name = Name(pluginId, account.Key, projectId);
        // A missing entry, or one ReadAsync rejects, yields a null sign-in time.
        DateTimeOffset? signedInAt = (await ReadAsync(name, cancellationToken).ConfigureAwait(false))?.SignedInAt;
        return new PluginAccountStatus(
            account.Key,
            projectId,
            signedInAt,
            Operation(pluginId, account.Key, projectId));
    }

    /// <summary>
    /// Returns the enum's default when no operation is in flight for that name.
    /// </summary>
    private PluginAccountOperation Operation(string pluginId, string key, Guid? projectId) =>
        operations.GetValueOrDefault(Name(pluginId, key, projectId));

    /// <summary>
    /// Claims the single in-flight operation this account allows, so a second
    /// sign-in or sign-out is refused wherever it comes from.
    /// </summary>
    private void Begin(string pluginId, AccountDeclaration account, Guid? projectId, PluginAccountOperation operation)
    {
        // TryAdd is atomic, so of two concurrent callers for the same name one wins and the other
        // throws. The name includes the layer, so a user and a project operation on one account
        // can run together.
        if (!operations.TryAdd(Name(pluginId, account.Key, projectId), operation))
        {
            throw new InvalidOperationException(
                $"An operation for {account.DisplayName} is already in progress.");
        }
        // Subscribers learn that the operation started.
        Notify(pluginId, account.Key, projectId);
    }

    private void End(string pluginId, string key, Guid? projectId)
    {
        // Removal tolerates a missing entry, and subscribers are told the operation ended.
        operations.TryRemove(Name(pluginId, key, projectId), out _);
        Notify(pluginId, key, projectId);
    }

    /// <summary>
    /// The send is started and its task is not awaited, so Begin, End and a refresh never wait for
    /// subscribers.
    /// </summary>
    private void Notify(string pluginId, string key, Guid? projectId) =>
        changes.SendAsync(new AccountChange(pluginId, key, projectId), default(Guid?));

    /// <summary>
    /// Every account for the plugin at the chosen layer, freshly from the
    /// credential store. A project layer takes the user account too, since it
    /// falls through to it.
    /// </summary>
    public async Task<ImmutableArray<OAuthAccountStatus>> ListAsync(string pluginId, Guid? projectId, CancellationToken cancellationToken = default)
    {
        // Builds one status per declared account, reading each layer from the store again on every
        // call.
        ImmutableArray<OAuthAccountStatus>.Builder statuses = ImmutableArray.CreateBuilder<OAuthAccountStatus>();
        foreach (AccountDeclaration account in await DeclaredAsync(pluginId, cancellationToken).ConfigureAwait(false))
        {
            // The user layer is read only when the account allows it; otherwise its time stays
            // null.
            DateTimeOffset? userSignedInAt = AllowsUser(account)
                ? (await ReadAsync(Name(pluginId, account.Key, null), cancellationToken).ConfigureAwait(false))?.SignedInAt
                : null;
            // The project layer is read only when a project is chosen and the account allows it.
            // For example, an account scoped User with a project given reads only the user layer.
            DateTimeOffset? projectSignedInAt = projectId is Guid chosen && AllowsProject(account)
                ? (await ReadAsync(Name(pluginId, account.Key, chosen), cancellationToken).ConfigureAwait(false))?.SignedInAt
                : null;
            statuses.Add(new OAuthAccountStatus(pluginId, account, userSignedInAt, projectSignedInAt)
            {
                UserOperation = Operation(pluginId, account.Key, null),
                ProjectOperation = projectId is Guid currentProject ? Operation(pluginId, account.Key, currentProject) : default,
            });
        }
        return statuses.ToImmutable();
    }

    /// <summary>The provider from the broker's plugin catalog, cached for an hour per broker address.</summary>
    public async Task<OAuthProvider> GetProviderAsync(string providerId, CancellationToken cancellationToken = default)
    {
        // Rejects a blank ID before any broker call.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        // The broker address is fetched on every call, outside the gate, so a changed address
        // misses the cache and forces a refetch.
        Uri url = await broker.GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        await providersGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A cache hit needs the same broker address and an unexpired entry. For example, a
            // catalog fetched at 10:00 is served until 11:00.
            if (providers is (Uri settured, DateTimeOffset expires, ImmutableArray<OAuthProvider> cached)
                && settured == url
                && expires > time.GetUtcNow())
            {
                // On a hit, an unknown ID throws without refetching, so a provider the broker adds
                // later is seen only after the cache expires.
                return cached.FirstOrDefault(provider => provider.Id == providerId)
                    ?? throw new InvalidOperationException(
                        $"The broker offers no provider named {providerId}.");
            }

            // On a miss, the whole plugin catalog is fetched and mapped into OAuthProvider values.
            BrokerClient client = await broker.ClientAsync(url, cancellationToken).ConfigureAwait(false);
            PluginProvidersResponse catalog = await client.GetPluginProvidersAsync(cancellationToken).ConfigureAwait(false);
            ImmutableArray<OAuthProvider> found = catalog.Providers
                .Select(provider => new OAuthProvider(
                    provider.Id,
                    provider.DisplayName,
                    provider.AuthorizeUrl,
                    provider.Scopes,
                    provider.ApiHosts,
                    provider.Revocable,
                    provider.AccountsPageUrl))
                .ToImmutableArray();
            // The cache is replaced even when the requested provider is absent, so the next lookup
            // for another ID hits it.
            providers = (url, time.GetUtcNow() + ProviderLifetime, found);
            return found.FirstOrDefault(provider => provider.Id == providerId)
                ?? throw new InvalidOperationException(
                    $"The broker offers no provider named {providerId}.");
        }
        finally
        {
            // Released in finally, so a failed fetch or a thrown lookup does not leave the gate
            // held.
            providersGate.Release();
        }
    }

    /// <summary>
    /// Runs the browser flow for one account at the chosen layer and stores the
    /// tokens there when it completes.
    /// </summary>
    public async Task SignInAsync(
        string pluginId,
        string key,
        Guid? projectId,
        IAuthorizationPresenter? presenter,
        CancellationToken cancellationToken = default)
    {
        // Resolves the declaration from the current publication snapshot; an unknown plugin or key
        // throws ArgumentException.
        AccountDeclaration account = await DeclaredAsync(pluginId, key, cancellationToken).ConfigureAwait(false);
        await SignInAsync(pluginId, account, projectId, presenter, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the layer, claims the operation, runs the flow, redeems the code and saves the
    /// tokens. The operation is released whether the flow succeeds or fails.
    /// </summary>
    internal async Task SignInAsync(
        string pluginId,
        AccountDeclaration account,
        Guid? projectId,
        IAuthorizationPresenter? presenter,
        CancellationToken cancellationToken)
    {
        // Checked before Begin, so an invalid layer never claims an operation.
        CheckLayer(pluginId, account, projectId);
        // Begin sits outside the try: when it throws because another operation is in flight,
        // finally does not run, and the other operation's entry is not removed.
        Begin(pluginId, account, projectId, PluginAccountOperation.SigningIn);
        try
        {
            OAuthProvider provider = await GetProviderAsync(account.Provider, cancellationToken).ConfigureAwait(false);
            (BrokerClient client, string session) = await broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
            // A fresh state and verifier are made per attempt. The broker gets only the challenge
            // at session start, and the verifier is sent only at redemption.
            string state = Pkce.CreateState();
            string verifier = Pkce.CreateVerifier();
            // Without a presenter the flow binds a local callback; with one, the broker relays the
            // callback.
            string handoff = presenter is null
                ? await LoopbackAsync(client, session, provider, account, state, verifier, cancellationToken).ConfigureAwait(false)
                : await RelayAsync(client, session, provider, account, presenter, browser, state, verifier, cancellationToken).ConfigureAwait(false);
            // Exchanges the handoff code plus the verifier for the provider tokens.
            ProviderTokenResponse tokens = await client
                .RedeemProviderAsync(session, new ProviderTokenRequest(handoff, verifier), cancellationToken)
                .ConfigureAwait(false);
            // Without a refresh token nothing is stored. The error is logged in the catch and the
            // operation still ends.
            if (string.IsNullOrEmpty(tokens.RefreshToken))
            {
                throw new InvalidOperationException(
                    $"{provider.DisplayName} returned no refresh token, so the sign-in cannot last.");
            }

            // Expiry counts from after redemption, defaulting to 3600 seconds. For example,
            // ExpiresIn 1800 redeemed at 12:00 stores 12:30.
            DateTimeOffset now = time.GetUtcNow();
            string name = Name(pluginId, account.Key, projectId);
            // Saves under the name's gate so the write cannot interleave with a refresh or
            // sign-out of the same name.
            await WithGateAsync(name, async () =>
            {
                await SaveAsync(
                    name,
                    new StoredTokens(
                        tokens.GrantId,
                        tokens.AccessToken,
                        tokens.RefreshToken,
                        now.AddSeconds(tokens.ExpiresIn ?? 3600),
                        Scopes(tokens.Scope, account.Scopes),
                        now),
                    cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
            logger.Information(
                "OAuth sign-in for plugin {PluginId} account {AccountKey} at provider {Provider} ({Layer}) succeeded",
                pluginId,
                account.Key,
                account.Provider,
                Layer(projectId));
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter skips logging only when cancellation came from this call's own token;
            // other failures, including an OperationCanceledException from elsewhere, are logged.
            logger.Error(
                error,
                "OAuth {Operation} for plugin {PluginId} account {AccountKey} at provider {Provider} ({Layer}) failed",
                "sign-in",
                pluginId,
                account.Key,
                account.Provider,
                Layer(projectId));
            // Rethrown unchanged; finally still clears the operation.
            throw;
        }
        finally
        {
            // Runs only once Begin has succeeded, removing this call's entry and notifying
            // subscribers.
            End(pluginId, account.Key, projectId);
        }
    }

    /// <summary>
    /// Leases a local callback bound to the deadline and state and passes its redirect URI in a
    /// non-relayed session request. It runs the flow with no presenter and turns the result into a
    /// code or an error.
    /// </summary>
    private async Task<string> LoopbackAsync(
        BrokerClient client,
        string session,
        OAuthProvider provider,
        AccountDeclaration account,
        string state,
        string verifier,
        CancellationToken cancellationToken)
    {
        // The lease is released when the method returns, whether or not the flow succeeded.
        await using IAuthorizationCallbackLease callback = await web.CreateAuthorizationCallbackAsync(
            new AuthorizationCallbackOptions(SignInDeadline, state),
            cancellationToken).ConfigureAwait(false);
        // The authorize address is checked to be absolute HTTPS before the browser is sent there.
        Uri authorize = Authorize(await client.StartProviderSessionAsync(
            session,
            new ProviderSessionRequest(
                provider.Id,
                "agent-ds",
                account.Scopes.AsSpan().ToArray(),
                callback.RedirectUri.AbsoluteUri,
                state,
                Pkce.Challenge(verifier),
                false),
            cancellationToken).ConfigureAwait(false));
        // The flow returns either a code or an error, which Completed turns into the handoff or an
        // exception.
        AuthorizationCallbackResult result = await AuthorizationSignIn.RunAsync(
            callback,
            authorize,
            presenter: null,
            browser,
            cancellationToken).ConfigureAwait(false);
        // Throws if the provider reported an error or no code arrived.
        return Completed(provider, result.Code, result.Error);
    }

    /// <summary>
    /// The presented flow: the broker holds the plugin's callback and relays the
    /// handoff, so no local listener binds.
    /// </summary>
    internal static async Task<string> RelayAsync(
        BrokerClient client,
        string session,
        OAuthProvider provider,
        AccountDeclaration account,
        IAuthorizationPresenter presenter,
        IExternalBrowser browser,
        string state,
        string verifier,
        CancellationToken cancellationToken)
    {
        // The session is requested with no redirect URI and the relay flag set, and the response
        // must carry a relay ID.
        AuthSessionResponse started = await client.StartProviderSessionAsync(
            session,
            new ProviderSessionRequest(
                provider.Id,
                "agent-ds",
                account.Scopes.AsSpan().ToArray(),
                null,
                state,
                Pkce.Challenge(verifier),
                true),
            cancellationToken).ConfigureAwait(false);
        // The authorize address is validated before the relay ID is checked, so a bad address is
        // reported first.
        Uri authorize = Authorize(started);
        // A missing relay ID throws before any browser flow starts.
        string relay = started.RelayId
            ?? throw new InvalidOperationException("The broker returned no relay for the sign-in.");
        // The callback lease is built from the broker session and relay ID rather than a local
        // listener, with the same state and deadline.
        await using IAuthorizationCallbackLease callback = RelayedAuthorizationCallback.BrokerComposed(
            client,
            session,
            relay,
            state,
            SignInDeadline);
        AuthorizationCallbackResult result = await AuthorizationSignIn.RunAsync(
            callback,
            authorize,
            presenter,
            browser,
            cancellationToken).ConfigureAwait(false);
        return Completed(provider, result.Code, result.Error);
    }

    private static Uri Authorize(AuthSessionResponse started)
    {
        // The address must parse as absolute and use https. For example, an http address or a
        // relative path throws.
        if (!Uri.TryCreate(started.AuthorizeUrl, UriKind.Absolute, out Uri? authorize)
            || authorize.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The broker returned an authorize address that is not HTTPS.");
        }
        return authorize;
    }

    private static string Completed(OAuthProvider provider, string? handoff, string? error)
    {
        // A reported error wins even when a code is also present. With neither, the message falls
        // back to "no authorization code".
        if (error is not null || handoff is null)
        {
            throw new InvalidOperationException(
                $"{provider.DisplayName} sign-in did not complete: {error ?? "no authorization code"}.");
        }
        return handoff;
    }

    /// <summary>
    /// Deletes the account's tokens, revoking them first, best-effort, when the
    /// provider supports it.
    /// </summary>
    public async Task SignOutAsync(
        string pluginId,
        string key,
        Guid? projectId,
        CancellationToken cancellationToken = default)
    {
        // Resolves the declaration the same way as SignInAsync before signing out.
        AccountDeclaration account = await DeclaredAsync(pluginId, key, cancellationToken).ConfigureAwait(false);
        await SignOutAsync(pluginId, account, projectId, cancellationToken).ConfigureAwait(false);
    }

    internal async Task SignOutAsync(
        string pluginId,
        AccountDeclaration account,
        Guid? projectId,
        CancellationToken cancellationToken)
    {
        CheckLayer(pluginId, account, projectId);
        // As in sign-in, Begin runs outside the try, so a refused claim does not clear another
        // operation's entry.
        Begin(pluginId, account, projectId, PluginAccountOperation.SigningOut);
        string name = Name(pluginId, account.Key, projectId);
        try
        {
            // Read, revoke and delete all run under the name's gate. A refresh that was waiting
            // re-reads after the delete, finds nothing and throws sign-in required instead of
            // saving the tokens back.
            await WithGateAsync(name, async () =>
            {
                // With nothing stored there is nothing to revoke, but the delete still runs.
                StoredTokens? stored = await ReadAsync(name, cancellationToken).ConfigureAwait(false);
                try
                {
                    // Revocation is attempted only for stored tokens and a provider marked
                    // Revocable. A failed provider lookup is caught below like a failed revoke.
                    if (stored is not null
                        && (await GetProviderAsync(account.Provider, cancellationToken).ConfigureAwait(false)).Revocable)
                    {
                        (BrokerClient client, string session) = await broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
                        await client.RevokeAsync(
                            session,
                            new ProviderRevokeRequest(stored.GrantId, stored.RefreshToken),
                            cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // Any failure other than cancellation in the lookup, session or revoke is
                    // logged and shown as a warning toast, and the local delete still goes ahead.
                    // Cancellation propagates and skips the delete.
                    logger.Error(
                        error,
                        "OAuth {Operation} for plugin {PluginId} account {AccountKey} at provider {Provider} ({Layer}) failed; the local sign-in is deleted",
                        "revoke",
                        pluginId,
                        account.Key,
                        account.Provider,
                        Layer(projectId));
                    // The toast uses CancellationToken.None, so sending it does not depend on the
                    // caller's token.
                    await notifier.NotifyAsync(
                        new ToastNotification(
                            "Signed out here only",
                            $"{account.Provider} still holds the {account.DisplayName} sign-in, because revoking it failed {ExceptionLogText.Cause(error)}",
                            ToastLevel.Warning),
                        CancellationToken.None).ConfigureAwait(false);
                }
                // The credential entry for this layer is removed after the revoke attempt.
                await credentials.DeleteAsync(name, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // Logged after the gate is released and only when the delete completed.
            logger.Information(
                "OAuth sign-out for plugin {PluginId} account {AccountKey} at provider {Provider} ({Layer})",
                pluginId,
                account.Key,
                account.Provider,
                Layer(projectId));
        }
        finally
        {
            // Clears the operation and notifies, even when the sign-out threw.
            End(pluginId, account.Key, projectId);
        }
    }

    /// <summary>
    /// A valid access token for the account, refreshed when close to expiry. A
    /// project layer falls through to the user account when no project account
    /// is stored.
    /// </summary>
    internal async Task<string> GetAccessTokenAsync(
        string pluginId,
        string pluginName,
        AccountDeclaration account,
        OAuthProvider provider,
        Guid? projectId,
        CancellationToken cancellationToken)
    {
        // name and stored record which layer supplied the tokens; a refresh and a "reauthorize"
        // deletion act on that same name.
        string? name = null;
        StoredTokens? stored = null;
        // The project layer is tried first. For example, for an account scoped Both with nothing
        // stored for project P but a user sign-in present, the user tokens and the user name are
        // used.
        if (projectId is Guid chosen && AllowsProject(account))
        {
            name = Name(pluginId, account.Key, chosen);
            stored = await ReadAsync(name, cancellationToken).ConfigureAwait(false);
        }
        if (stored is null && AllowsUser(account))
        {
            name = Name(pluginId, account.Key, null);
            stored = await ReadAsync(name, cancellationToken).ConfigureAwait(false);
        }
        // With no layer signed in, no broker call is made and the caller gets a sign-in-required
        // error.
        if (stored is null || name is null)
        {
            logger.Debug(
                "OAuth {Operation} for plugin {PluginId} account {AccountKey} at provider {Provider}: no sign-in; the request is not sent",
                "attach",
                pluginId,
                account.Key,
                provider.Id);
            throw SignInRequired(provider, pluginName);
        }
        // Fast path without the gate. For example, with expiry at 12:10 and the time 12:08, 120 s
        // exceeds the 60 s margin and the token is returned; at 12:09:30 only 30 s remain and a
        // refresh runs.
        if (stored.ExpiresAt - time.GetUtcNow() > RefreshMargin)
        {
            return stored.AccessToken;
        }
        // The refresh runs under the name's gate so concurrent attaches for one name refresh once.
        return await WithGateAsync(name, async () =>
        {
            // Another attach may have refreshed or removed the sign-in while this one waited.
            StoredTokens current = await ReadAsync(name, cancellationToken).ConfigureAwait(false)
                ?? throw SignInRequired(provider, pluginName);
            // If another caller refreshed while this one waited, the new token is returned without
            // a second broker call.
            if (current.ExpiresAt - time.GetUtcNow() > RefreshMargin)
            {
                return current.AccessToken;
            }
            // Assigned only by the broker call below; every catch path throws, so it is set before
            // use.
            ProviderTokenResponse refreshed;
            try
            {
                (BrokerClient client, string session) = await broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
                // The refresh sends the grant ID and the current refresh token.
                refreshed = await client
                    .RefreshAsync(
                        session,
                        new ProviderRefreshRequest(current.GrantId, current.RefreshToken),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (BrokerSignInRequiredException error)
            {
                // When the broker account is not signed in, the stored tokens are kept and the
                // broker's message is passed on as a sign-in-required error.
                logger.Warning(
                    "OAuth {Operation} for plugin {PluginId} account {AccountKey} at provider {Provider}: the broker account is not signed in; the request is not sent",
                    "refresh",
                    pluginId,
                    account.Key,
                    provider.Id);
                throw new OAuthSignInRequiredException(error.Message);
            }
            catch (BrokerException error) when (error.Error == "reauthorize")
            {
                // A "reauthorize" error deletes the layer that was used, so later attaches fail
                // fast until the user signs in again.
                await credentials.DeleteAsync(name, cancellationToken).ConfigureAwait(false);
                // The layer is taken from the name actually used. For example, after falling back
                // to the user layer, user-layer subscribers are notified even though a project was
                // passed.
                Notify(
                    pluginId,
                    account.Key,
                    name == Name(pluginId, account.Key, null) ? null : projectId);
                logger.Warning(
                    "OAuth {Operation} for plugin {PluginId} account {AccountKey} at provider {Provider}: the provider requires a new sign-in; the stored sign-in is deleted",
                    "refresh",
                    pluginId,
                    account.Key,
                    provider.Id);
                throw SignInRequired(provider, pluginName);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Other failures are logged and rethrown, and the stored tokens stay unchanged.
                logger.Error(
                    error,
                    "OAuth {Operation} for plugin {PluginId} account {AccountKey} at provider {Provider} failed",
                    "refresh",
                    pluginId,
                    account.Key,
                    provider.Id);
                throw;
            }
            // GrantId and SignedInAt carry over. The refresh token is kept when the response has
            // none, expiry counts from now with a 3600 s default, and scopes come from the
            // response or the previous value.
            StoredTokens updated = current with
            {
                AccessToken = refreshed.AccessToken,
                RefreshToken = string.IsNullOrEmpty(refreshed.RefreshToken) ? current.RefreshToken : refreshed.RefreshToken,
                ExpiresAt = time.GetUtcNow().AddSeconds(refreshed.ExpiresIn ?? 3600),
                Scopes = Scopes(refreshed.Scope, current.Scopes),
            };
            // Saved while the gate is still held, so a waiting caller re-reads the new token.
            await SaveAsync(name, updated, cancellationToken).ConfigureAwait(false);
            return updated.AccessToken;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The message directs the user to the plugin's settings page by plugin name.
    /// </summary>
    internal static OAuthSignInRequiredException SignInRequired(OAuthProvider provider, string pluginName) =>
        new($"Sign in to {provider.DisplayName} in Settings > {pluginName}.");

    public void Dispose() => providersGate.Dispose();

    /// <summary>
    /// For example, plugin "p" and key "k" give "oauth:p:k:user" at the user layer, and
    /// "oauth:p:k:" followed by the project GUID at a project layer.
    /// </summary>
    internal static string Name(string pluginId, string key, Guid? projectId) =>
        $"oauth:{pluginId}:{key}:{Layer(projectId)}";

    /// <summary>
    /// Format "D" writes the GUID as hyphenated hex digits; a null project maps to "user".
    /// </summary>
    private static string Layer(Guid? projectId) => projectId?.ToString("D") ?? "user";

    /// <summary>
    /// Both allows the user layer as well as the project layer.
    /// </summary>
    private static bool AllowsUser(AccountDeclaration account) =>
        account.Scope is SettingScope.User or SettingScope.Both;

    private static bool AllowsProject(AccountDeclaration account) =>
        account.Scope is SettingScope.Project or SettingScope.Both;

    /// <summary>
    /// Rejects Guid.Empty, then checks that the account allows the requested layer. For example, an
    /// account scoped Project with a null project ID throws "has no user sign-in".
    /// </summary>
    internal static void CheckLayer(string pluginId, AccountDeclaration account, Guid? projectId)
    {
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project ID cannot be empty.", nameof(projectId));
        }
        bool allowed = projectId is null ? AllowsUser(account) : AllowsProject(account);
        if (!allowed)
        {
            throw new ArgumentException(
                $"{pluginId} account {account.Key} has no {(projectId is null ? "user" : "project")} sign-in.",
                nameof(projectId));
        }
    }

    /// <summary>
    /// A plugin absent from the snapshot yields an empty list rather than an error.
    /// </summary>
    private async Task<ImmutableArray<AccountDeclaration>> DeclaredAsync(string pluginId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        return (await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false))
            .Generations.TryGetValue(pluginId, out PublishedPluginGeneration? generation)
            ? generation.Accounts
            : [];
    }

    /// <summary>
    /// Takes the first declaration whose key equals the given one exactly; with none, an
    /// ArgumentException names the key.
    /// </summary>
    private async Task<AccountDeclaration> DeclaredAsync(string pluginId, string key, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return (await DeclaredAsync(pluginId, cancellationToken).ConfigureAwait(false)).FirstOrDefault(item => item.Key == key)
            ?? throw new ArgumentException($"{pluginId} declares no account named {key}.", nameof(key));
    }

    /// <summary>
    /// A missing entry returns null. So does JSON that deserializes to null or has an empty
    /// GrantId, which callers treat as not signed in. Malformed JSON throws from the deserializer.
    /// </summary>
    private async Task<StoredTokens?> ReadAsync(string name, CancellationToken cancellationToken)
    {
        string? json = await credentials.GetAsync(name, cancellationToken).ConfigureAwait(false);
        return json is null
            ? null
            : JsonSerializer.Deserialize<StoredTokens>(json, Json) is { GrantId.Length: > 0 } stored
                ? stored
                : null;
    }

    /// <summary>
    /// Overwrites any existing entry under the name with the serialized tokens.
    /// </summary>
    private ValueTask SaveAsync(string name, StoredTokens tokens, CancellationToken cancellationToken) =>
        credentials.SetAsync(name, JsonSerializer.Serialize(tokens, Json), cancellationToken);

    /// <summary>
    /// Adapts a void action to the generic gate by returning a dummy value.
    /// </summary>
    private async Task WithGateAsync(string name, Func<Task> action, CancellationToken cancellationToken) =>
        await WithGateAsync(
            name,
            async () =>
            {
                await action().ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// GetOrAdd returns one shared semaphore per name even under a race, and gates are never
    /// removed, so every caller for a name waits on the same one.
    /// </summary>
    private async Task<T> WithGateAsync<T>(string name, Func<Task<T>> action, CancellationToken cancellationToken)
    {
        SemaphoreSlim gate = gates.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        // Waiting honours cancellation; a cancelled wait throws before the try, so nothing is
        // released that was not taken.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Splits the granted scopes on single spaces and drops empty entries, so "read  write" becomes
    /// read and write. A null or blank value copies the fallback.
    /// </summary>
    private static ImmutableArray<string> Scopes(string? granted, IEnumerable<string> fallback) =>
        string.IsNullOrWhiteSpace(granted)
            ? [.. fallback]
            : [.. granted.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
}
