/*
 * Keeps an OAuth credential usable by refreshing it shortly before its access token expires, while
 * each provider subclass supplies the client ID, token endpoint, refresh request and response
 * mapping. EnsureFreshAsync validates the credential for the transport and works out its expiry,
 * from the stored Unix seconds or else from the access token through Jwt.ReadExpiration. It calls
 * RefreshAsync only when that expiry falls within RefreshSkew of now. RefreshAsync sends the
 * subclass's request through the shared HttpClient, rejects failed responses with secrets redacted
 * from the body, parses the JSON for MapTokens and hands the result to the consumption scope's
 * Publish. Static helpers for JSON parsing, failure reporting and verification URLs are also
 * available to subclasses.
 */
#nullable enable
using System.Net.Http;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Refreshes a provider's short-lived access tokens and converts its token response to a
/// validated credential.
/// </summary>
internal abstract class OAuthAuthenticatorBase : ILlmAuthenticator
{
    protected OAuthAuthenticatorBase(HttpClient http) => Http = http;

    public abstract LlmTransport Transport    { get; }
    protected abstract string    ClientId      { get; }
    protected abstract string    TokenEndpoint { get; }
    /// <summary>
    /// With the default of 60 seconds, a token expiring at 12:00:00 is refreshed by any call made
    /// from 11:59:00 onward, so it does not lapse while a request is in flight.
    /// </summary>
    protected virtual TimeSpan   RefreshSkew   => TimeSpan.FromSeconds(60);
    protected HttpClient         Http          { get; }

    public async Task<LlmCredential> EnsureFreshAsync(LlmCredential credential,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RuntimeInputAdmission.ValidateCredential(Transport, credential);
        // A credential with no OAuth tokens, or whose expiry is unknown or more than RefreshSkew
        // away, is returned as given, with no network call.
        if (credential.OAuth is not { } snapshot || !ShouldRefresh(snapshot))
            return credential;
        return await RefreshAsync(credential, cancellationToken);
    }

    internal async Task<LlmCredential> RefreshAsync(LlmCredential credential,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation is repeated here because RefreshAsync is internal and can be called directly,
        // not only through EnsureFreshAsync.
        RuntimeInputAdmission.ValidateCredential(Transport, credential);
        // A null OAuth part also lands here, since a missing refresh token leaves nothing to send
        // and the user must sign in again.
        if (string.IsNullOrEmpty(credential.OAuth?.RefreshToken))
            throw new InvalidOperationException(
                $"{Transport} credentials have expired and have no refresh token; sign in again.");

        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
        // From here on, every await uses the scope's token instead of the caller's.
        cancellationToken = consumption.Token;
        LlmCredential published;
        // credential.OAuth is known to be non-null here because the refresh-token check above
        // passed.
        using (var request = BuildRefreshRequest(credential.OAuth))
        using (var response = await Http.SendAsync(request, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This runs before parsing so that an error body is reported as a failed refresh
            // rather than as invalid JSON.
            await ValidateRefreshResponseAsync(response, credential, cancellationToken);
            using var document = await ParseJsonAsync(response, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            published = MapTokens(document.RootElement, credential.OAuth);
            cancellationToken.ThrowIfCancellationRequested();
        }
        // The mapped credential is returned only through the scope's Publish, after the request
        // and response have been disposed.
        return consumption.Publish(published);
    }

    /// <summary>Builds the provider's refresh grant request from the stored refresh credential.</summary>
    protected abstract HttpRequestMessage BuildRefreshRequest(LlmOAuthTokens tokens);

    /// <summary>Converts the provider's token response to a credential.</summary>
    protected abstract LlmCredential MapTokens(JsonElement tokenResponse, LlmOAuthTokens previous);

    /// <summary>
    /// Validates the refresh response and throws when it is unsuccessful.
    /// </summary>
    protected virtual Task ValidateRefreshResponseAsync(HttpResponseMessage response,
        LlmCredential credential, CancellationToken cancellationToken) =>
        ThrowIfUnsuccessfulAsync(response, $"{Transport} token refresh", cancellationToken,
            credential);

    protected static async Task<JsonDocument> ParseJsonAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        JsonDocument? result = null;
        try
        {
            await using var stream = await SdkHttpConsumption.ReadAsStreamAsync(response.Content, cancellationToken);
            try
            {
                result = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            }
            catch (JsonException exception)
            {
                // Only the line and byte position are reported, never the body, so token content
                // from a malformed response stays out of the message.
                throw new InvalidOperationException(
                    $"The authorization server returned invalid JSON at line {exception.LineNumber}, " +
                    $"byte {exception.BytePositionInLine}.");
            }
            return result;
        }
        catch
        {
            // The document is disposed only if an exception escapes after it was created, for
            // example while the stream is being disposed. Once it is returned, the caller owns it,
            // as RefreshAsync does with using.
            result?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads a failed provider response and removes any supplied secret before the reason
    /// can reach an exception.
    /// </summary>
    protected static async Task ThrowIfUnsuccessfulAsync(HttpResponseMessage response,
        string operation, CancellationToken cancellationToken,
        LlmCredential? credential = null)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken);
        // Passing the credential lets its secrets be removed from the body before the text reaches
        // the exception message.
        var safe = Internal.SecretRedactor.Sanitize(body, credential, null);
        throw new InvalidOperationException(
            $"{operation} failed ({(int)response.StatusCode}): {safe}");
    }

    /// <summary>
    /// Uses the provider's complete verification URI only when it is an absolute HTTPS URL
    /// without userinfo. Otherwise the separately displayed URI is returned unchanged.
    /// </summary>
    protected static string PrefilledVerificationUrl(JsonElement response,
        string verificationUrl)
    {
        var prefilled = LlmJson.GetString(response, "verification_uri_complete");
        // A relative value, a non-HTTPS scheme or a user name before the host makes this fall back
        // to verificationUrl.
        return prefilled is not null
            && Uri.TryCreate(prefilled, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo)
            ? prefilled
            : verificationUrl;
    }

    private bool ShouldRefresh(LlmOAuthTokens tokens)
    {
        var expiration = tokens.ExpiresAtUnixSeconds is { } seconds
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : Jwt.ReadExpiration(tokens.AccessToken);
        // When the expiry is unknown, because there are no stored seconds and no readable token
        // expiry, no refresh is attempted.
        return expiration is { } value && value <= DateTimeOffset.UtcNow + RefreshSkew;
    }
}
