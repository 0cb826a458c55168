/*
 * Wraps an HttpClient as a typed client for the broker's oauth/v1 endpoints. Each public method
 * picks an HTTP method, a relative path, an optional JSON body and an optional broker bearer, and
 * hands them to SendAsync. SendAsync adds the install and Accept headers, sends the request, and
 * either deserializes the reply or throws a BrokerException carrying an error code, the HTTP
 * status and any account row from the error envelope. The constructor checks the options and fixes
 * the root URI once; every field is readonly and set only there.
 */
using System.Net;
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Raised when a broker reply reports a typed failure.</summary>
public sealed class BrokerException(
    string error,
    string message,
    HttpStatusCode status,
    AccountRow? account = null,
    Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Error code from the broker's reply envelope, or one of the client's own codes
    /// (provider_error, rate_limited, invalid_request) when no envelope was read.
    /// </summary>
    public string Error { get; } = error;
    /// <summary>
    /// Zero when the broker could not be reached, because no response existed to take a status
    /// from.
    /// </summary>
    public HttpStatusCode Status { get; } = status;
    /// <summary>
    /// Account row carried in the broker's error envelope; null for failures raised on the client
    /// side.
    /// </summary>
    public AccountRow? Account { get; } = account;
}

/// <summary>Client composition values owned by the host app.</summary>
public sealed class BrokerClientOptions
{
    /// <summary>Broker origin. Production clients should require HTTPS.</summary>
    public required Uri BrokerUrl { get; init; }

    /// <summary>Stable per-install hint sent with staff sign-in.</summary>
    public required string InstallId { get; init; }
}

/// <summary>
/// Typed client for the Taldenix.OAuthBroker surface.
/// It carries plain broker bearers supplied by app code; it never selects a
/// provider and never receives third-party provider credentials.
/// </summary>
public sealed class BrokerClient
{
    /// <summary>
    /// Header that carries InstallId on every request SendAsync builds.
    /// </summary>
    internal const string InstallHeader = "X-Taldenix-Install";
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reads; used for request
    /// bodies, replies and error envelopes, but not for the status value in GetAccountsAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly BrokerClientOptions options;
    /// <summary>
    /// Base for every relative path; it ends in a slash so that resolving "auth/me" against it
    /// appends the path rather than replacing the last segment.
    /// </summary>
    private readonly Uri root;

    public BrokerClient(HttpClient http, BrokerClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        // A blank InstallId is rejected here because every request sends it as a header.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.InstallId);
        if (!options.BrokerUrl.IsAbsoluteUri ||
            (options.BrokerUrl.Scheme != Uri.UriSchemeHttps && !options.BrokerUrl.IsLoopback))
        {
            throw new ArgumentException("The broker URL must be an absolute HTTPS URL.", nameof(options));
        }

        this.http = http;
        this.options = options;
        // GetLeftPart drops any query and fragment and the trailing slash is trimmed before
        // appending, so a broker path of /base/ with a query yields /base/oauth/v1/ with no query.
        root = new Uri(options.BrokerUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/oauth/v1/");
    }

    public Uri BrokerUrl => options.BrokerUrl;

    /// <summary>
    /// Unauthenticated calls such as this pass a null bearer, so no Authorization header is sent.
    /// </summary>
    public Task<PluginProvidersResponse> GetPluginProvidersAsync(CancellationToken cancellationToken = default) =>
        SendAsync<PluginProvidersResponse>(HttpMethod.Get, "providers", null, null, cancellationToken);

    public Task<AuthProvidersResponse> GetProvidersAsync(CancellationToken cancellationToken = default) =>
        SendAsync<AuthProvidersResponse>(HttpMethod.Get, "auth/providers", null, null, cancellationToken);

    public Task<AuthSessionResponse> StartSessionAsync(
        AuthSessionRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<AuthSessionResponse>(HttpMethod.Post, "auth/sessions", request, null, cancellationToken);

    public Task<AuthTokenResponse> RedeemAsync(
        AuthTokenRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<AuthTokenResponse>(HttpMethod.Post, "auth/token", request, null, cancellationToken);

    public Task<AuthTokenResponse> SignInNativeAsync(
        NativeSignInRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<AuthTokenResponse>(HttpMethod.Post, "auth/native", request, null, cancellationToken);

    // Desktop / off-session sign-in

    public Task<DeviceSignInResponse> StartDeviceSignInAsync(
        DeviceSignInRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<DeviceSignInResponse>(HttpMethod.Post, "auth/device", request, null, cancellationToken);

    /// <summary>Staff type the screen's code in: a phone/browser session approves the pending desktop login.</summary>
    public Task<DeviceApproveResponse> ApproveDeviceAsync(
        string brokerSession, string userCode, CancellationToken cancellationToken = default) =>
        SendAsync<DeviceApproveResponse>(
            HttpMethod.Post, "auth/device/approve", new DeviceApproveRequest(userCode), brokerSession, cancellationToken);

    public Task<AuthTokenResponse> RedeemDeviceAsync(
        string deviceCode, CancellationToken cancellationToken = default) =>
        SendAsync<AuthTokenResponse>(
            HttpMethod.Post, "auth/device/token", new DeviceTokenRequest(deviceCode), null, cancellationToken);

    public Task<AuthTokenResponse> RefreshSessionAsync(
        string refreshToken, CancellationToken cancellationToken = default) =>
        SendAsync<AuthTokenResponse>(
            HttpMethod.Post, "auth/refresh", new AuthRefreshRequest(refreshToken), null, cancellationToken);

    /// <summary>
    /// With emptyOk a 204 reply returns without reading a body; any other success status is still
    /// deserialized.
    /// </summary>
    public async Task SignOutAsync(string refreshToken, CancellationToken cancellationToken = default) =>
        await SendAsync<object>(
            HttpMethod.Post, "auth/signout", new AuthRefreshRequest(refreshToken), null, cancellationToken,
            emptyOk: true).ConfigureAwait(false);

    public Task<AccountView> GetAccountAsync(
        string brokerSession, CancellationToken cancellationToken = default) =>
        SendAsync<AccountView>(HttpMethod.Get, "auth/me", null, brokerSession, cancellationToken);

    public Task<AccountPage> GetAccountsAsync(
        string brokerSession,
        AccountStatus? status = null,
        string? snapshotId = null,
        string? page = null,
        CancellationToken cancellationToken = default)
    {
        // Only the filters that are supplied become query parameters, in the order status,
        // snapshot, page.
        var parameters = new List<string>();
        if (status != null)
        {
            // Serialized with default JsonSerializer options and stripped of surrounding quotes,
            // so a value that serializes as a JSON string goes in bare, and a numeric one goes in
            // as its digits; this value is not URI-escaped.
            parameters.Add("status=" + JsonSerializer.Serialize(status.Value).Trim('"'));
        }

        if (snapshotId != null)
        {
            parameters.Add("snapshot=" + Uri.EscapeDataString(snapshotId));
        }

        if (page != null)
        {
            parameters.Add("page=" + Uri.EscapeDataString(page));
        }

        // With status and page set, the path becomes admin/accounts?status=…&page=…; with no
        // filters it is plain admin/accounts.
        var path = "admin/accounts" + (parameters.Count > 0 ? "?" + string.Join('&', parameters) : "");
        return SendAsync<AccountPage>(HttpMethod.Get, path, null, brokerSession, cancellationToken);
    }

    /// <summary>Rows changed after <paramref name="cursor"/>; an idle broker holds the request up to <paramref name="wait"/>.</summary>
    public Task<AccountChanges> GetAccountChangesAsync(
        string brokerSession, string cursor, TimeSpan? wait = null, CancellationToken cancellationToken = default) =>
        SendAsync<AccountChanges>(
            HttpMethod.Get, "admin/accounts/changes?after=" + Uri.EscapeDataString(cursor)
                + (wait is { } held ? "&wait=" + (int)held.TotalSeconds : ""),
            null, brokerSession, cancellationToken);

    /// <summary>
    /// Approve, deny and disable differ only in the action segment ActAsync puts in the path; each
    /// sends the revision the caller expects the row to have.
    /// </summary>
    public Task<AccountRow> ApproveAsync(
        string brokerSession, string accountId, long expectedRevision, CancellationToken cancellationToken = default) =>
        ActAsync(brokerSession, accountId, "approve", expectedRevision, cancellationToken);

    public Task<AccountRow> DenyAsync(
        string brokerSession, string accountId, long expectedRevision, CancellationToken cancellationToken = default) =>
        ActAsync(brokerSession, accountId, "deny", expectedRevision, cancellationToken);

    public Task<AccountRow> DisableAsync(
        string brokerSession, string accountId, long expectedRevision, CancellationToken cancellationToken = default) =>
        ActAsync(brokerSession, accountId, "disable", expectedRevision, cancellationToken);

    /// <summary>
    /// new object() serializes as an empty JSON object, so this POST carries a {} body instead of
    /// no content.
    /// </summary>
    public Task<VaultKeyResponse> CreateKeyAsync(
        string brokerSession, CancellationToken cancellationToken = default) =>
        SendAsync<VaultKeyResponse>(HttpMethod.Post, "keys/create", new object(), brokerSession, cancellationToken);

    public Task<VaultKeyResponse> UnlockKeyAsync(
        string brokerSession, CancellationToken cancellationToken = default) =>
        SendAsync<VaultKeyResponse>(HttpMethod.Post, "keys/unlock", new object(), brokerSession, cancellationToken);

    public Task<StoreKeyResponse> StoreKeyAsync(
        string brokerSession, StoreKeyRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<StoreKeyResponse>(HttpMethod.Post, "keys/store", request, brokerSession, cancellationToken);

    public Task<AuthSessionResponse> StartProviderSessionAsync(
        string brokerSession, ProviderSessionRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync<AuthSessionResponse>(HttpMethod.Post, "sessions", request, brokerSession, cancellationToken);

    public Task<ComposedSessionResponse> StartComposedSessionAsync(
        string brokerSession, ComposedSessionRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync<ComposedSessionResponse>(
            HttpMethod.Post, "sessions/composed", request, brokerSession, cancellationToken);

    public Task<ProviderRelayResponse> WaitProviderRelayAsync(
        string brokerSession, ProviderRelayRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync<ProviderRelayResponse>(
            HttpMethod.Post, "sessions/relay", request, brokerSession, cancellationToken);

    public Task<ProviderTokenResponse> RedeemProviderAsync(
        string brokerSession, ProviderTokenRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync<ProviderTokenResponse>(HttpMethod.Post, "token", request, brokerSession, cancellationToken);

    public Task<ProviderTokenResponse> RefreshAsync(
        string brokerSession, ProviderRefreshRequest request,
        CancellationToken cancellationToken = default) =>
        SendAsync<ProviderTokenResponse>(HttpMethod.Post, "refresh", request, brokerSession, cancellationToken);

    /// <summary>
    /// Same empty-reply handling as SignOutAsync: a 204 returns without deserializing.
    /// </summary>
    public async Task RevokeAsync(
        string brokerSession, ProviderRevokeRequest request,
        CancellationToken cancellationToken = default) =>
        await SendAsync<object>(
            HttpMethod.Post, "revoke", request, brokerSession, cancellationToken, emptyOk: true).ConfigureAwait(false);

    private Task<AccountRow> ActAsync(
        string brokerSession, string accountId, string action, long expectedRevision, CancellationToken cancellationToken)
    {
        // Only accountId is checked; a null brokerSession just leaves out the Authorization
        // header, and action is one of the three fixed literals from the wrappers.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        return SendAsync<AccountRow>(
            HttpMethod.Post,
            "admin/accounts/" + Uri.EscapeDataString(accountId) + "/" + action,
            new AccountActionRequest(expectedRevision),
            brokerSession,
            cancellationToken);
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method, string path, object? body, string? brokerSession,
        CancellationToken cancellationToken, bool emptyOk = false)
    {
        // The request is disposed when SendAsync returns, which also disposes any JSON content
        // attached to it.
        using var request = new HttpRequestMessage(method, new Uri(root, path));
        request.Headers.Add(InstallHeader, options.InstallId);
        // Broker endpoints reply with JSON, including their failures — which
        // a host proxy that only knows HTML error pages may otherwise try to
        // rewrite into markup the client cannot parse.
        request.Headers.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Omitting the bearer when brokerSession is null is what lets the unauthenticated
        // endpoints share this method.
        if (brokerSession != null)
        {
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", brokerSession);
        }

        if (body != null)
        {
            // Serializing with the runtime type writes the actual record's properties; using the
            // declared object type would write none of them.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is wrapped; cancellation and timeouts surface as their own
            // exceptions, unchanged.
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // The exception message is passed through CredentialText.WithoutCredentials before it
            // goes into the BrokerException text, and the status is 0 because no response exists.
            throw new BrokerException(
                "provider_error",
                "The broker could not be reached: " + CredentialText.WithoutCredentials(exception.Message),
                0,
                innerException: exception);
        }

        using (response)
        {
            // This check must precede the general success branch, because reading JSON from an
            // empty 204 body would fail.
            if (response.IsSuccessStatusCode && emptyOk &&
                response.StatusCode == HttpStatusCode.NoContent)
            {
                return default!;
            }

            if (response.IsSuccessStatusCode)
            {
                // A body that is the JSON literal null becomes a BrokerException here; a success
                // body that is not JSON is not caught and raises a JsonException to the caller.
                return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new BrokerException("invalid_request", "The broker returned an empty reply.", response.StatusCode);
            }

            BrokerErrorResponse? error = null;
            try
            {
                // Failure bodies are parsed as the broker's envelope so its code, message and
                // account row can be passed on.
                error = await response.Content.ReadFromJsonAsync<BrokerErrorResponse>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // Not our JSON envelope (a gateway page, an empty body): the
                // HTTP status is all the information there is.
            }

            // A 429 reply with a relative Retry-After produces rate_limited and ignores any
            // envelope; a Retry-After given as a date has no Delta and falls through to the
            // general throw.
            if (response.StatusCode == HttpStatusCode.TooManyRequests &&
                response.Headers.RetryAfter?.Delta is { } retryAfter)
            {
                // The "0" format rounds to whole seconds, so a 30.6-second delta reads as "Retry
                // after 31 seconds."
                throw new BrokerException(
                    "rate_limited",
                    "Too many requests. Retry after " + retryAfter.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " seconds.",
                    response.StatusCode);
            }

            // Each field falls back separately: with no envelope a 502 gives provider_error and
            // "The broker answered 502." with a null account.
            throw new BrokerException(
                error?.Error ?? "provider_error",
                error?.Message ?? $"The broker answered {(int)response.StatusCode}.",
                response.StatusCode,
                error?.Account);
        }
    }
}
