/*
 * Runs the OAuth device-code sign-in for Grok and maps token responses into LlmCredential values.
 * StartAsync requests a device code and returns the verification URL, user code, poll interval and
 * expiry. CompleteAsync exchanges that device code for tokens, then calls the Grok user endpoint
 * with the new access token to fill in the account id. Token refresh in OAuthAuthenticatorBase
 * goes through the overrides below, which share BuildCredential with CompleteAsync.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class GrokAuthenticator : OAuthAuthenticatorBase, ILlmDeviceLogin
{
	private const string AuthBase = "https://auth.x.ai";
	private const string Scopes = "openid profile email offline_access grok-cli:access api:access";

	public GrokAuthenticator(HttpClient http) : base(http) { }

	public override LlmTransport Transport => LlmTransport.XaiResponses;
	protected override string ClientId => "<xai-oauth-client-id>";
	protected override string TokenEndpoint => $"{AuthBase}/oauth2/token";
	protected override TimeSpan RefreshSkew => TimeSpan.FromMinutes(5);

	public async Task<LlmDeviceCode> StartAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Requests go through the consumption scope, and its Token replaces the caller's token for
		// the rest of the method.
		using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
		cancellationToken = consumption.Token;
		using var request = FormRequest($"{AuthBase}/oauth2/device/code", new Dictionary<string, string> { ["client_id"] = ClientId, ["scope"] = Scopes });
		using var response = await Http.SendAsync(request, cancellationToken);
		await XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response, cancellationToken: cancellationToken);
		using var document = await ParseJsonAsync(response, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		var root = document.RootElement;
		var deviceCode = RequiredString(root, "device_code");
		var userCode = RequiredString(root, "user_code");
		var verificationUrl = RequiredString(root, "verification_uri");
		// The returned URI must be absolute HTTPS with no user info, and it is checked before
		// PrefilledVerificationUrl is applied.
		ValidateVerificationUri(verificationUrl);
		verificationUrl = PrefilledVerificationUrl(root, verificationUrl);
		// expires_in is required, so 600 gives an ExpiresAt ten minutes from now. A missing
		// interval falls back to 5 seconds, but a zero or negative one throws.
		var expiresIn = PositiveSeconds(root, "expires_in") ?? throw ProtocolFailure();
		var interval = PositiveSeconds(root, "interval") ?? 5;
		return consumption.Publish(new LlmDeviceCode(verificationUrl, userCode, deviceCode, interval) { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn) });
	}

	public async Task<LlmCredential> CompleteAsync(string deviceAuthId, string userCode, CancellationToken cancellationToken = default)
	{
		// deviceAuthId is the device_code from StartAsync; userCode is never sent and only joins
		// it in the values handed to the error helpers.
		ArgumentException.ThrowIfNullOrWhiteSpace(deviceAuthId);
		ArgumentException.ThrowIfNullOrWhiteSpace(userCode);
		cancellationToken.ThrowIfCancellationRequested();
		using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
		cancellationToken = consumption.Token;
		using var request = FormRequest(TokenEndpoint, new Dictionary<string, string>
		{
			["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
			["device_code"] = deviceAuthId,
			["client_id"] = ClientId
		});
		using var response = await Http.SendAsync(request, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		if (!response.IsSuccessStatusCode)
		{
			var errorBody = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken);
			cancellationToken.ThrowIfCancellationRequested();
			var error = ReadDeviceError(errorBody);
			// A 400 with authorization_pending or slow_down means the user hasn't approved yet;
			// SlowDown is true only for slow_down.
			if (response.StatusCode == System.Net.HttpStatusCode.BadRequest && (error == "authorization_pending" || error == "slow_down"))
				throw new LlmAuthPendingException("Grok login is waiting for browser approval.") { SlowDown = error == "slow_down" };
			// A 400 with access_denied or expired_token ends this device code, so the message asks
			// for a new sign-in; the body goes through SecretRedactor.Sanitize with both codes.
			if (response.StatusCode == System.Net.HttpStatusCode.BadRequest && (error == "access_denied" || error == "expired_token"))
				throw new LlmProviderException("Grok sign-in was denied or expired. Start sign-in again.", Transport, response.StatusCode, error, ProviderHttp.ReadRequestId(response, null, [deviceAuthId, userCode]), response.Headers.RetryAfter?.Delta, SecretRedactor.Sanitize(errorBody, null, [deviceAuthId, userCode]));
			// Remaining failures, including a body that isn't JSON, are handed to
			// XaiErrorClassifier with the same codes.
			await XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response, null, [deviceAuthId, userCode], cancellationToken);
		}
		using var document = await ParseJsonAsync(response, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		// previous is null here, so refresh token, email and scopes come only from this response
		// and AccountId starts null.
		var credential = BuildCredential(document.RootElement, null);
		// BuildCredential reads no account id, so it is fetched with the new access token; user_id
		// or userId is accepted and must be a non-blank string.
		using var meRequest = new HttpRequestMessage(HttpMethod.Get, "https://cli-chat-proxy.grok.com/v1/user");
		XaiRequestHeaders.ApplyProxyHeaders(meRequest, new AuthenticationHeaderValue("Bearer", credential.OAuth!.AccessToken));
		using var meResponse = await Http.SendAsync(meRequest, cancellationToken);
		await XaiErrorClassifier.ThrowIfUnsuccessfulAsync(meResponse, credential, [deviceAuthId, userCode], cancellationToken);
		using var me = await ParseJsonAsync(meResponse, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		if (!XaiFields.TryGet(me.RootElement, "user_id", "userId", out var user) || user.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(user.GetString()))
			throw ProtocolFailure();
		var accountId = user.GetString()!;
		return consumption.Publish(credential with { OAuth = credential.OAuth! with { AccountId = accountId } });
	}

	protected override HttpRequestMessage BuildRefreshRequest(LlmOAuthTokens tokens) => FormRequest(TokenEndpoint, new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = tokens.RefreshToken, ["client_id"] = ClientId });

	protected override Task ValidateRefreshResponseAsync(HttpResponseMessage response, LlmCredential credential, CancellationToken cancellationToken) => XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response, credential, cancellationToken: cancellationToken);

	/// <summary>
	/// Passing previous lets fields the refresh response omits, such as refresh_token or id_token,
	/// carry over from the old tokens.
	/// </summary>
	protected override LlmCredential MapTokens(JsonElement tokenResponse, LlmOAuthTokens? previous) => BuildCredential(tokenResponse, previous);

	private static LlmCredential BuildCredential(JsonElement root, LlmOAuthTokens? previous)
	{
		var access = RequiredString(root, "access_token");
		// The token must come back unchanged as the parameter of a Bearer header; any value that
		// parses differently is rejected.
		if (!AuthenticationHeaderValue.TryParse("Bearer " + access, out var authorization) || authorization.Parameter != access)
			throw ProtocolFailure();
		if (!string.Equals(RequiredString(root, "token_type"), "Bearer", StringComparison.OrdinalIgnoreCase)) throw ProtocolFailure();
		// With expires_in 3600, now plus 3600 is stored as Unix seconds; without it, expiry comes
		// from Jwt.ReadExpiration on the access token and may stay null.
		var expiresIn = PositiveSeconds(root, "expires_in");
		// Email comes from the id token claims whenever DecodePayload yields them, even if they
		// lack email; otherwise the previous email is kept.
		var idToken = OptionalString(root, "id_token") ?? previous?.IdToken;
		var idClaims = Jwt.DecodePayload(idToken);
		// scope may be empty: an empty string gives an empty Scopes array, while an absent scope
		// keeps the previous scopes.
		var scope = OptionalString(root, "scope", true);
		return new LlmCredential { OAuth = new LlmOAuthTokens { AccessToken = access, RefreshToken = OptionalString(root, "refresh_token") ?? previous?.RefreshToken, ExpiresAtUnixSeconds = expiresIn is { } seconds ? DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds() : Jwt.ReadExpiration(access)?.ToUnixTimeSeconds(), IdToken = idToken, Email = idClaims is { } claims ? LlmJson.GetString(claims, "email") : previous?.Email, Scopes = scope?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? previous?.Scopes, AccountId = previous?.AccountId } };
	}

	private static HttpRequestMessage FormRequest(string endpoint, Dictionary<string, string> values) => new(HttpMethod.Post, endpoint) { Content = new FormUrlEncodedContent(values) };

	private static string RequiredString(JsonElement root, string name) => OptionalString(root, name) ?? throw ProtocolFailure();

	/// <summary>
	/// A non-object root or a present non-string value throws; an absent field gives null, and
	/// blank strings throw unless allowEmpty is set.
	/// </summary>
	private static string? OptionalString(JsonElement root, string name, bool allowEmpty = false)
	{
		if (root.ValueKind != JsonValueKind.Object) throw ProtocolFailure();
		if (!root.TryGetProperty(name, out var value)) return null;
		if (value.ValueKind != JsonValueKind.String) throw ProtocolFailure();
		var result = value.GetString();
		if (!allowEmpty && string.IsNullOrWhiteSpace(result)) throw ProtocolFailure();
		return result;
	}

	/// <summary>
	/// An absent field gives null; a present one must read as a positive integer, so 0, -1 or a
	/// null from LlmJson.GetInt throws.
	/// </summary>
	private static int? PositiveSeconds(JsonElement root, string name)
	{
		if (root.ValueKind != JsonValueKind.Object) throw ProtocolFailure();
		if (!root.TryGetProperty(name, out _)) return null;
		var value = LlmJson.GetInt(root, name);
		return value is > 0 ? value : throw ProtocolFailure();
	}

	private static void ValidateVerificationUri(string value)
	{
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) throw ProtocolFailure();
	}

	/// <summary>
	/// Invalid JSON yields null, which makes CompleteAsync fall through to XaiErrorClassifier.
	/// </summary>
	private static string? ReadDeviceError(string body)
	{
		try { using var document = JsonDocument.Parse(body); return LlmJson.GetString(document.RootElement, "error"); }
		catch (JsonException) { return null; }
	}

	private static LlmProviderException ProtocolFailure() => new("Grok returned an incomplete or invalid authorization response.", LlmTransport.XaiResponses, null, "xai_authorization_protocol_error");
}
