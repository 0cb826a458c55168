using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;
using SecureStore;
using Serilog;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>
/// Owns this computer's session with its organization broker. The long-lived
/// broker account credential is held in SecureStore.
/// </summary>
public sealed partial class BrokerAccount : IChangeNotifier, IDisposable
{
    /// <summary>How long a sign-in waits for the browser to come back.</summary>
    public static readonly TimeSpan SignInDeadline = TimeSpan.FromMinutes(5);

    /// <summary>How often a pending account is re-read so an approval is noticed promptly.</summary>
    public static readonly TimeSpan PendingCheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>Renew comfortably before expiry.</summary>
    private static readonly TimeSpan RenewMargin = TimeSpan.FromSeconds(60);

    private readonly CoreSettings settings;
    private readonly VaultSecurityManager vault;
    private readonly ICredentialStore credentials;
    private readonly IWebAccess web;
    private readonly IExternalBrowser browser;
    private readonly ILogger logger;
    private readonly INotifier notifier;
    private readonly TimeProvider time;
    private readonly HttpClient http;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ChangeSignal changes;
    private readonly string runInstallId;
    private Session? session;
    private BrokerAccountView? view;
    private string? operation;
    private ITimer? pendingCheck;

    public BrokerAccount(
        CoreSettings settings,
        VaultSecurityManager vault,
        ICredentialStore credentials,
        IWebAccess web,
        IExternalBrowser browser,
        ILogger logger,
        INotifier notifier,
        TimeProvider time,
        HttpMessageHandler? handler = null)
    {
        this.settings = settings;
        this.vault = vault;
        this.credentials = credentials;
        this.web = web;
        this.browser = browser;
        this.notifier = notifier;
        this.time = time;
        // Each BrokerAccount owns its HttpClient and disposes it, including a supplied handler.
        this.http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            // Redirects are refused instead of followed.
            AllowAutoRedirect = false,
        })
        {
            // Every broker request, including each device-redeem call, is cut off after 30
            // seconds.
            Timeout = TimeSpan.FromSeconds(30),
        };
        this.changes = new ChangeSignal(nameof(BrokerAccount), logger);
        this.runInstallId = "run-" + Guid.NewGuid().ToString("N");
        this.logger = logger.ForContext("SourceContext", "Taldenix.Agent.Host.Broker");
    }

    /// <summary>The broker this computer signs in to, where one is configured.</summary>
    public Task<Uri?> GetBrokerUrlAsync(CancellationToken cancellationToken = default)
        => settings.ReadBrokerUrlAsync(cancellationToken);

    /// <summary>A broker client for <paramref name="broker"/>, carrying this install's id.</summary>
    public async Task<BrokerClient> ClientAsync(Uri broker, CancellationToken cancellationToken = default)
        => new(http, new BrokerClientOptions
        {
            BrokerUrl = broker,
            InstallId = await InstallIdAsync(cancellationToken).ConfigureAwait(false),
        });

    /// <summary>The account state, re-read from the broker when it isn't already known.</summary>
    public async Task<BrokerAccountView> GetViewAsync(CancellationToken cancellationToken = default)
    {
        var broker = await GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        var known = view;
        // A cached view is reused only for the same broker; after the configured broker changes it
        // is rebuilt from that broker's own credential.
        if (known is not null && known.Broker == broker)
        {
            // The operation is copied in on each read rather than stored in the view, so
            // SetOperation never has to rebuild the cached view.
            return known with { Operation = operation };
        }

        // Only the presence of a held credential is checked here, so this view says Approved
        // without asking the broker; RefreshViewAsync gives the broker's actual status. With no
        // broker configured there is no credential to hold, and the view says SignedOut.
        var held = broker is not null && await credentials.GetAsync(RefreshName(broker), cancellationToken).ConfigureAwait(false) is not null;
        known = new BrokerAccountView(broker, held ? BrokerAccountStatus.Approved : BrokerAccountStatus.SignedOut);
        view = known;
        return known with { Operation = operation };
    }

    /// <summary>The identity providers the broker at <paramref name="broker"/> has configured.</summary>
    public async Task<AuthProvidersResponse> GetIdentityProvidersAsync(
        Uri broker, CancellationToken cancellationToken = default)
    {
        var client = await ClientAsync(broker, cancellationToken).ConfigureAwait(false);
        return await client.GetProvidersAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs this computer in through identity provider <paramref name="providerId"/>.
    /// </summary>
    public async Task<BrokerAccountView> SignInAsync(string providerId, CancellationToken cancellationToken = default)
    {
        var broker = await GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        SetOperation("Signing in");
        try
        {
            return await KeepAsync(broker, await SignInForPurposeAsync(broker, providerId, "broker-signin", cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            SetOperation(null);
        }
    }

    /// <summary>
    /// Signs this computer in with a code that is approved from a browser on another device.
    /// <paramref name="show"/> receives the code and the broker where it is approved, and the
    /// wait for that approval happens here, at the broker's own interval.
    /// </summary>
    public async Task<BrokerAccountView> SignInOnDeviceAsync(
        string label,
        Func<DeviceSignInResponse, Uri, CancellationToken, Task> show,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(show);
        var broker = await GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        var client = await ClientAsync(broker, cancellationToken).ConfigureAwait(false);
        SetOperation("Signing in");
        try
        {
            var device = await client.StartDeviceSignInAsync(
                new DeviceSignInRequest("agent-ds", label), cancellationToken).ConfigureAwait(false);
            await show(device, broker, cancellationToken).ConfigureAwait(false);
            while (true)
            {
                // The broker's interval is floored at one second, so a zero or negative value
                // cannot turn this loop into a busy poll; it waits on the injected clock so tests
                // can advance it.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, device.Interval)), time, cancellationToken).ConfigureAwait(false);
                try
                {
                    // Only authorization_pending keeps the loop going; any other broker error, or
                    // cancellation, leaves it and ends the operation.
                    return await KeepAsync(broker, await client.RedeemDeviceAsync(device.DeviceCode, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
                }
                catch (BrokerException exception) when (exception.Error == "authorization_pending")
                {
                    // Not approved yet; ask again after the interval.
                }
            }
        }
        finally
        {
            SetOperation(null);
        }
    }

    /// <summary>Approves a device sign-in by its user code.</summary>
    public async Task<string> ApproveDeviceAsync(string userCode, CancellationToken cancellationToken = default)
    {
        var (client, session) = await GetSessionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var approval = await client.ApproveDeviceAsync(session, userCode, cancellationToken).ConfigureAwait(false);
            logger.Information("Approved a device sign-in");
            return approval.Label;
        }
        catch (BrokerException exception) when (exception.Error == "not_found")
        {
            throw new KeyNotFoundException(exception.Message);
        }
    }

    /// <summary>
    /// Keeps the account credential the broker granted in SecureStore, or discards it when the
    /// broker did not grant one. A new grant replaces the old one rather than adding to it,
    /// so a provider switch cannot leave a stray credential behind.
    /// </summary>
    private async Task<BrokerAccountView> KeepAsync(Uri broker, AuthTokenResponse reply, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // All three fields must be present; an Active reply missing a session or credential
            // falls through to the last branch and the held credential is deleted.
            if (reply is { AccountStatus: AccountStatus.Active, BrokerSession: not null, RefreshToken: not null })
            {
                await credentials.SetAsync(RefreshName(broker), reply.RefreshToken!, cancellationToken).ConfigureAwait(false);
                // With no expires_in from the broker the session is taken to last 3600 seconds; at
                // 10:00:00 UTC that gives 11:00:00.
                session = new Session(broker, reply.BrokerSession!, time.GetUtcNow().AddSeconds(reply.ExpiresIn ?? 3600));
                view = await ReadViewAsync(broker, reply.BrokerSession!, cancellationToken).ConfigureAwait(false);
            }
            else if (reply is { AccountStatus: AccountStatus.Pending, RefreshToken: not null })
            {
                // Held until the account is approved; the view itself says pending.
                await credentials.SetAsync(RefreshName(broker), reply.RefreshToken!, cancellationToken).ConfigureAwait(false);
                session = null;
                view = new BrokerAccountView(broker, BrokerAccountStatus.Pending, AccountId: reply.AccountId);
                StartPendingCheck();
            }
            else
            {
                // Any status other than Active or Pending with a credential leaves nothing held
                // for this broker, so a later GetViewAsync cannot mistake it for Approved.
                await credentials.DeleteAsync(RefreshName(broker), cancellationToken).ConfigureAwait(false);
                session = null;
                view = new BrokerAccountView(broker, Status(reply.AccountStatus), AccountId: reply.AccountId);
            }
        }
        finally
        {
            gate.Release();
        }

        logger.Information("Broker sign-in at {Broker} finished with account {AccountId} {AccountStatus}",
            broker.Host, reply.AccountId, reply.AccountStatus);
        // Read outside the gate, so another caller may already have replaced view; the value
        // returned is whatever is current then.
        return view!;
    }

    /// <summary>
    /// One round trip through the configured identity provider, for any caller that
    /// needs the broker's token set.
    /// </summary>
    public async Task<AuthTokenResponse> SignInForPurposeAsync(
        Uri broker, string providerId, string purpose, CancellationToken cancellationToken = default)
    {
        var client = await ClientAsync(broker, cancellationToken).ConfigureAwait(false);
        return await new BrokerSignIn(client, new Browser(browser), new Loopback(web))
            .SignInAsync(providerId, "agent-ds", purpose, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Drops a grant the broker has refused as revoked, without forgetting the account.
    /// A no-op when the refused grant is no longer the one held.
    /// </summary>
    public async Task ForgetSessionAsync(string token, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Compared by token so that a late revoke report for an older grant cannot drop a
            // newer session.
            if (session?.Token == token)
            {
                session = null;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Re-reads the account this computer holds from its broker.</summary>
    public async Task<BrokerAccountView> RefreshViewAsync(CancellationToken cancellationToken = default)
    {
        var broker = await GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (_, token) = await GetSessionAsync(cancellationToken).ConfigureAwait(false);
            view = await ReadViewAsync(broker, token, cancellationToken).ConfigureAwait(false);
        }
        catch (BrokerSignInRequiredException)
        {
            // A missing credential only fills in SignedOut when no view is known yet; an existing
            // view is left as it was.
            view ??= new BrokerAccountView(broker, BrokerAccountStatus.SignedOut);
        }
        catch (Exception exception) when (exception is BrokerException or HttpRequestException or TaskCanceledException
                                         && !cancellationToken.IsCancellationRequested)
        {
            // The last reported account is held until the next read.
            logger.Warning("The broker account at {Broker} could not be read {Cause}", broker.Host, ExceptionLogText.Cause(exception));
            // A failed read withdraws administrator rights from the kept view, so stale data never
            // grants them.
            view = (view ?? new BrokerAccountView(broker, BrokerAccountStatus.SignedOut)) with { Administrator = false };
        }

        // Subscribers are told after every refresh, even when the read failed and the view did not
        // change.
        changes.Send();
        return view;
    }

    /// <summary>Revokes this computer's account at the broker and deletes what is held locally.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var broker = await GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        SetOperation("Signing out");
        // SetOperation runs before the gate, so the UI shows Signing out while this call waits
        // behind another sign-in or sign-out.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var refresh = await credentials.GetAsync(RefreshName(broker), cancellationToken).ConfigureAwait(false);
            if (refresh is not null)
            {
                try
                {
                    var client = await ClientAsync(broker, cancellationToken).ConfigureAwait(false);
                    // The revoke is attempted before the local delete; a non-broker failure such
                    // as a network error propagates and leaves the credential held.
                    await client.SignOutAsync(refresh, cancellationToken).ConfigureAwait(false);
                }
                catch (BrokerException exception)
                {
                    // The held grant could not be revoked. The local copy still goes, but
                    // the broker keeps its own until it expires there.
                    logger.Warning("Broker sign-out at {Broker} could not revoke the credential ({Error}); it is deleted here", broker.Host, exception.Error);
                    await notifier.NotifyAsync(new ToastNotification(
                        "Signed out here only",
                        broker.Host + " still holds this computer's sign-in, because it refused the revoke: " + exception.Message,
                        ToastLevel.Warning), CancellationToken.None).ConfigureAwait(false);
                }

                await credentials.DeleteAsync(RefreshName(broker), cancellationToken).ConfigureAwait(false);
            }

            session = null;
            // Leaving Pending here also stops the periodic check, keeping one timer at most per
            // pending account.
            StopPendingCheck();
            view = new BrokerAccountView(broker, BrokerAccountStatus.SignedOut);
        }
        finally
        {
            gate.Release();
            SetOperation(null);
        }
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    public void Dispose()
    {
        StopPendingCheck();
        http.Dispose();
        gate.Dispose();
    }

    public static BrokerSignInRequiredException SignInRequired()
        => new("Sign in to your Taldenix account in Settings > Security, then try again.");

    private async Task<BrokerAccountView> ReadViewAsync(Uri broker, string token, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(broker, cancellationToken).ConfigureAwait(false);
        var account = await client.GetAccountAsync(token, cancellationToken).ConfigureAwait(false);
        return new BrokerAccountView(
            broker,
            Status(account.Status),
            account.AccountId,
            account.Roles.Contains("administrator", StringComparer.Ordinal),
            null,
            account.Label);
    }

    private async Task<string> InstallIdAsync(CancellationToken cancellationToken)
    {
        // While the vault is closed a per-run id is used instead of the stored one, so the broker
        // sees a different install id for each run until the vault opens.
        if (!vault.IsOpen)
        {
            return runInstallId;
        }

        return await settings.GetOrCreateOAuthInstallIdAsync(cancellationToken).ConfigureAwait(false);
    }

    // One pending check per held pending account: a pending account arms one, and
    // leaving Pending for any reason cancels it.
    private void StartPendingCheck()
    {
        // The timer fires once; CheckPendingAsync re-arms it, so a slow broker read never overlaps
        // the next one. The ??= keeps a second pending reply from arming a second timer.
        pendingCheck ??= time.CreateTimer(_ => _ = CheckPendingAsync(), null, PendingCheckInterval, Timeout.InfiniteTimeSpan);
    }

    private void StopPendingCheck()
    {
        pendingCheck?.Dispose();
        pendingCheck = null;
    }

    private async Task CheckPendingAsync()
    {
        // Starts true so that a failed check counts as still pending rather than stopping the
        // timer.
        var pending = true;
        try
        {
            // An approval and a disabled account both show up in the re-read view.
            pending = (await RefreshViewAsync().ConfigureAwait(false)).Status == BrokerAccountStatus.Pending;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.Warning("The pending broker account check failed {Cause}", ExceptionLogText.Cause(exception));
        }

        if (pending)
        {
            // Re-armed after a failed read as well, since pending starts true and only a
            // successful read that leaves Pending stops the checks.
            pendingCheck?.Change(PendingCheckInterval, Timeout.InfiniteTimeSpan);
        }
        else
        {
            StopPendingCheck();
        }
    }

    private void SetOperation(string? value)
    {
        operation = value;
        changes.Send();
    }

    private static BrokerAccountStatus Status(AccountStatus status) => status switch
    {
        AccountStatus.Pending => BrokerAccountStatus.Pending,
        AccountStatus.Active => BrokerAccountStatus.Approved,
        _ => BrokerAccountStatus.Disabled,
    };

    internal static string RefreshName(Uri broker)
        => "broker:refresh:" + broker.Authority.ToLowerInvariant();

    private sealed record Session(Uri Broker, string Token, DateTimeOffset Expires);

    private sealed class Browser(IExternalBrowser browser) : IBrowserLauncher
    {
        public Task OpenAsync(Uri url, CancellationToken cancellationToken) => browser.OpenAsync(url, cancellationToken);
    }

    private sealed class Loopback(IWebAccess web) : ISignInCallbackFactory
    {
        public async Task<ISignInCallback> CreateAsync(string expectedState, CancellationToken cancellationToken)
            => new Receiver(await web.CreateAuthorizationCallbackAsync(
                new AuthorizationCallbackOptions(SignInDeadline, expectedState, false, "/broker/callback", null, false, null),
                cancellationToken).ConfigureAwait(false), expectedState);
    }

    private sealed class Receiver(IAuthorizationCallbackLease lease, string state) : ISignInCallback, IAsyncDisposable
    {
        public Uri RedirectUri => lease.RedirectUri;

        public async Task<IReadOnlyDictionary<string, string>> WaitAsync(CancellationToken cancellationToken)
        {
            var result = await lease.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The expected state is put back into the result so the sign-in's state check compares
            // against the value this callback was created for.
            var fields = new Dictionary<string, string>(StringComparer.Ordinal) { ["state"] = state };
            if (result.Code is not null)
            {
                fields["code"] = result.Code;
            }

            if (result.Error is not null)
            {
                fields["error"] = result.Error;
            }

            return fields;
        }

        public ValueTask DisposeAsync() => lease.DisposeAsync();
    }
}
