using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Connect ChatGPT OAuth authenticator.
/// Devicecode login with refresh on demand.
/// </summary>
internal sealed class CodexAuthenticator : OAuthAuthenticatorBase, ILlmDeviceLogin
{
    private const string AuthBaseUrl = "https://auth.openai.com";
    private const int DefaultIntervalSeconds = 5;

    /// <summary>
    /// Initializes a new instance of the <see cref="CodexAuthenticator"/> class.
    /// </summary>
    /// <param name="http">
    /// Host supplied client used for the sign-in request.
    /// </param>
    public CodexAuthenticator(HttpClient http) : base(http)
    {
    }

    /// <summary>
    /// Gets the managed agent mechanism used for CHATGPT on Codex CLI.
    /// </summary>
    public override LlmTransport Transport => LlmTransport.OpenAiCodex;

    /// <inheritdoc />
    protected override string ClientId => "YOUR_CLIENT_ID";

    /// <inheritdoc />
    protected override string TokenEndpoint => AuthBaseUrl + "/oauth/token";

    /// <summary>
    /// Requests a device login code from ChatGPT without blocking on user action.
    /// </summary>
    /// <param name="cancellationToken">
    /// Request cancellation token.
    /// </param>
    /// <returns>
    /// A device-code challenge for ChatGPT sign-in.
    /// </returns>
    public async Task<LlmDeviceCode> StartAsync(CancellationToken cancellationToken = default)
    {
        // Every request in this class rebinds the token to the consumption scope, so later awaits
        // honor both the caller's token and the scope's.
        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
        cancellationToken = consumption.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{AuthBaseUrl}/api/accounts/deviceauth/usercode");
        request.Content = RequestJson.Content(new JsonObject { ["client_id"] = ClientId });
        using var response = await Http.SendAsync(request, cancellationToken);
        await ThrowIfUnsuccessfulAsync(response, "ChatGPT login code request", cancellationToken);
        using var document = await ParseJsonAsync(response, cancellationToken);
        string? deviceAuthId = LlmJson.GetString(document.RootElement, "device_auth_id");
        // Either spelling of the user code field is accepted; the underscored one wins when both
        // are present.
        string? userCode = LlmJson.GetString(document.RootElement, "user_code")
                           ?? LlmJson.GetString(document.RootElement, "usercode");
        // Both values are needed later by CompleteAsync, so a partial challenge fails here rather
        // than at polling time.
        if (string.IsNullOrEmpty(deviceAuthId) || string.IsNullOrEmpty(userCode))
        {
            throw new InvalidOperationException("ChatGPT returned an incomplete device login code.");
        }

        // A missing, zero or negative interval falls back to 5 seconds, so polling never spins
        // without delay.
        int? interval = LlmJson.GetInt(document.RootElement, "interval");
        return consumption.Publish(new LlmDeviceCode(
            PrefilledVerificationUrl(document.RootElement, $"{AuthBaseUrl}/codex/device"), userCode,
            deviceAuthId, interval is > 0 ? interval.Value : DefaultIntervalSeconds));
    }

    /// <summary>
    /// Exchanges a device authorization for OAuth tokens.
    /// Throws <see cref="LlmAuthPendingException"/> while ChatGPT is still waiting for approval.
    /// </summary>
    /// <param name="deviceAuthId">
    /// Device authorization ID returned by <see cref="StartAsync"/>.
    /// </param>
    /// <param name="userCode">
    /// User code returned by <see cref="StartAsync"/>.
    /// </param>
    /// <param name="cancellationToken">
    /// Request cancellation token.
    /// </param>
    /// <returns>
    /// A ChatGPT credential.
    /// </returns>
    public async Task<LlmCredential> CompleteAsync(
        string deviceAuthId, string userCode, CancellationToken cancellationToken = default)
    {
        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
        cancellationToken = consumption.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{AuthBaseUrl}/api/accounts/deviceauth/token");
        request.Content = RequestJson.Content(new JsonObject
        {
            ["device_auth_id"] = deviceAuthId,
            ["user_code"] = userCode
        });
        // 403 and 404 are checked before the generic failure path so pending approval throws
        // LlmAuthPendingException, which pollers can retry, instead of a fatal error.
        using var response = await Http.SendAsync(request, cancellationToken);
        // 403/404 mean ChatGPT is still waiting for device approval. Keep this branch above the
        // generic failure path so CompleteAsync callers can poll without treating it as fatal.
        if (response.StatusCode == HttpStatusCode.Forbidden ||
            response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new LlmAuthPendingException("ChatGPT login is still waiting for browser approval.");
        }

        await ThrowIfUnsuccessfulAsync(response, "ChatGPT login", cancellationToken);

        using var document = await ParseJsonAsync(response, cancellationToken);
        string? authorizationCode = LlmJson.GetString(document.RootElement, "authorization_code");
        string? codeVerifier = LlmJson.GetString(document.RootElement, "code_verifier");
        // Both values feed the PKCE code exchange; without either the token request cannot
        // succeed, so the failure is raised here with a clearer message.
        if (string.IsNullOrEmpty(authorizationCode) || string.IsNullOrEmpty(codeVerifier))
        {
            throw new InvalidOperationException("ChatGPT returned an incomplete authorization response.");
        }

        // The nested exchange opens its own consumption scope; the outer scope publishes only its
        // final credential.
        return consumption.Publish(await ExchangeAuthorizationCodeAsync(
            authorizationCode,
            codeVerifier,
            cancellationToken));
    }

    /// <inheritdoc />
    protected override HttpRequestMessage BuildRefreshRequest(LlmOAuthTokens tokens)
    {
        return new HttpRequestMessage(HttpMethod.Post, TokenEndpoint)
        {
            Content = RequestJson.Content(new JsonObject
            {
                ["client_id"] = ClientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = tokens.RefreshToken
            })
        };
    }

    /// <inheritdoc />
    protected override LlmCredential MapTokens(JsonElement tokenResponse, LlmOAuthTokens previous)
    {
        // A refresh response may omit tokens; each missing one keeps the previous value, so a
        // refresh without a new refresh_token still leaves the old one usable.
        return CredentialFromTokens(
            LlmJson.GetString(tokenResponse, "id_token") ?? previous.IdToken,
            LlmJson.GetString(tokenResponse, "access_token") ?? previous.AccessToken,
            LlmJson.GetString(tokenResponse, "refresh_token") ?? previous.RefreshToken);
    }

    private async Task<LlmCredential> ExchangeAuthorizationCodeAsync(
        string authorizationCode,
        string codeVerifier,
        CancellationToken cancellationToken)
    {
        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
        cancellationToken = consumption.Token;

        // The authorization-code grant is sent form-encoded, while the device and refresh requests
        // use JSON bodies.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = authorizationCode,
            ["redirect_uri"] = $"{AuthBaseUrl}/deviceauth/callback",
            ["client_id"] = ClientId,
            ["code_verifier"] = codeVerifier
        };
        using var content = new FormUrlEncodedContent(form);
        using var request = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint) { Content = content };
        using var response = await Http.SendAsync(request, cancellationToken);
        await ThrowIfUnsuccessfulAsync(response, "ChatGPT token exchange", cancellationToken);
        using var document = await ParseJsonAsync(response, cancellationToken);
        return consumption.Publish(CredentialFromTokens(
            LlmJson.GetString(document.RootElement, "id_token"),
            LlmJson.GetString(document.RootElement, "access_token"),
            LlmJson.GetString(document.RootElement, "refresh_token")));
    }

    /// <summary>
    /// Every token may be null; the access token then becomes an empty string and the JWT-derived
    /// fields stay null.
    /// </summary>
    private static LlmCredential CredentialFromTokens(string? idToken, string? accessToken, string? refreshToken)
    {
        // Codex checks the refresh JWT's exp claim; missing/invalid exp forces refresh each call.
        // Keep expires_at unset rather than inventing an expiration.
        JsonElement? authClaims = ReadAuthClaims(idToken);
        return new LlmCredential
        {
            OAuth = new LlmOAuthTokens
            {
                AccessToken = accessToken ?? string.Empty,
                RefreshToken = refreshToken,
                IdToken = idToken,
                ExpiresAtUnixSeconds = Jwt.ReadExpiration(accessToken)
                    ?.ToUnixTimeSeconds(),
                AccountId = authClaims is { } accountClaims
                    ? LlmJson.GetString(accountClaims, "chatgpt_account_id")
                    : null,

                PlanType = authClaims is { } planClaims
                    ? LlmJson.GetString(planClaims, "chatgpt_plan_type")
                    : null,

                Email = ReadEmail(idToken)
            }
        };
    }

    private static JsonElement? ReadAuthClaims(string? idToken)
    {
        // The claim must be a JSON object; any other value kind is treated as absent.
        if (Jwt.DecodePayload(idToken) is { } payload &&
            payload.TryGetProperty("https://api.openai.com/auth", out JsonElement claims) &&
            claims.ValueKind == JsonValueKind.Object)
        {
            return claims;
        }

        return null;
    }

    private static string? ReadEmail(string? idToken)
    {
        if (Jwt.DecodePayload(idToken) is not { } payload)
        {
            return null;
        }

        // A top-level email that is empty or whitespace falls through to the profile claim object.
        string? email = LlmJson.GetString(payload, "email");
        if (!string.IsNullOrWhiteSpace(email))
        {
            return email;
        }

        return payload.TryGetProperty("https://api.openai.com/profile", out JsonElement profile) &&
               profile.ValueKind == JsonValueKind.Object
            ? LlmJson.GetString(profile, "email")
            : null;
    }
}
