/*
 * Fetches source URLs with GET and follows redirects by hand so each hop is checked. GetAsync
 * validates the address, asks the optional access delegate once for a credential for the starting
 * origin, and sends it only while the hops stay on that origin. Errors become
 * TensorSourceException values carrying a state, a reason code and a message, with Classify
 * mapping failed statuses.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Taldenix.Inference.Tensor.Common;

internal sealed class TensorSourceHttp
{
    readonly HttpClient client;
    readonly TensorSourceAccess? access;

    public TensorSourceHttp(HttpClient client, TensorSourceAccess? access)
    {
        this.client = client;
        this.access = access;
    }

    /// <summary>
    /// Redirects and cookies are off so GetAsync checks every hop itself and sends no stored
    /// cookies.
    /// </summary>
    internal static HttpClient CreateClient()
        => new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies        = false,
        });

    /// <summary>
    /// Returns a success response after reading only its headers; the caller must dispose it. The
    /// range header goes on every hop.
    /// </summary>
    internal async Task<HttpResponseMessage> GetAsync(
        Uri uri,
        CancellationToken token,
        RangeHeaderValue? range = null)
    {
        ValidateUri(uri);

        // Default headers would be sent to every hop's host, so a client with any is refused.
        if (client.DefaultRequestHeaders.Any())
            throw new TensorSourceException(
                TensorSourceState.InvalidRequest,
                "http-default-headers",
                "Use a dedicated source HTTP client without default headers or credentials.");

        var origin = Origin(uri);
        var credential = access is null
            ? null
            : await access(origin, token).ConfigureAwait(false);
        // Once a hop leaves the first origin this stays false, even if a later hop returns to it.
        var mayAuthorize = true;
        // At most six requests: the first plus five followed redirects; a sixth redirect response
        // throws.
        for (var redirects = 0; redirects <= 5; redirects++)
        {
            // A sent request message cannot be sent again, so each hop builds a new one.
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Range = range;
            if (mayAuthorize && credential is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    credential.Scheme,
                    credential.Parameter);

            HttpResponseMessage response;
            try
            {
                response = await client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Cancellation without the caller's token set is taken as the client timeout;
                // cancellation by the caller propagates unchanged.
                throw new TensorSourceException(
                    TensorSourceState.TransientFailure,
                    "source-timeout",
                    "The source request timed out.");
            }
            catch (HttpRequestException exception)
            {
                throw new TensorSourceException(
                    TensorSourceState.TransientFailure,
                    "source-network",
                    "The source could not be reached: " + exception.Message);
            }

            // A changed RequestUri means the client followed a redirect itself, bypassing these
            // per-hop checks.
            if (response.RequestMessage?.RequestUri is { } messageUri && messageUri != uri)
            {
                response.Dispose();
                throw new TensorSourceException(
                    TensorSourceState.InvalidRequest,
                    "automatic-redirect",
                    "The source HTTP client must disable automatic redirects.");
            }

            // Only 301, 302, 303, 307 and 308 are followed; 300 and 304 go on to classification.
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.SeeOther
                or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location is null || redirects == 5)
                    throw new TensorSourceException(
                        TensorSourceState.Unverified,
                        "source-redirect",
                        "The source returned an invalid redirect chain.");
                var next = new Uri(uri, location);
                // Only a move from https to another scheme is refused here; ValidateUri then still
                // rejects any non-loopback http target.
                if (uri.Scheme == Uri.UriSchemeHttps && next.Scheme != Uri.UriSchemeHttps)
                    throw new TensorSourceException(
                        TensorSourceState.InvalidRequest,
                        "source-downgrade",
                        "HTTPS source redirects cannot downgrade transport security.");
                uri = next;
                ValidateUri(uri);
                if (Origin(uri) != origin) mayAuthorize = false;
                continue;
            }

            if (response.IsSuccessStatusCode) return response;
            var error = Classify(response);
            response.Dispose();
            throw error;
        }
        throw new InvalidOperationException("Unreachable redirect state.");
    }

    /// <summary>
    /// A GatedRepo value in X-Error-Code, matched in any letter case, wins over the status code.
    /// For example, 429 gives TransientFailure and the reason source-transientfailure.
    /// </summary>
    static TensorSourceException Classify(HttpResponseMessage response)
    {
        var state = response.Headers.TryGetValues("X-Error-Code", out var codes)
            && codes.Contains("GatedRepo", StringComparer.OrdinalIgnoreCase)
                ? TensorSourceState.Gated
                : response.StatusCode switch
                {
                    HttpStatusCode.PaymentRequired => TensorSourceState.Unverified,
                    HttpStatusCode.Unauthorized => TensorSourceState.AuthenticationRequired,
                    HttpStatusCode.Forbidden => TensorSourceState.AccessDenied,
                    HttpStatusCode.NotFound => TensorSourceState.NotFound,
                    HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                        or >= HttpStatusCode.InternalServerError => TensorSourceState.TransientFailure,
                    _ => TensorSourceState.Unverified,
                };
        var reason = "source-" + state.ToString().ToLowerInvariant();
        var message = state switch
        {
            TensorSourceState.Gated => "The source requires model access or license acceptance.",
            TensorSourceState.AuthenticationRequired => "The source requires authentication.",
            TensorSourceState.AccessDenied => "The source denied access.",
            TensorSourceState.NotFound => "The source did not expose the requested item; it may be missing or private.",
            TensorSourceState.TransientFailure => "The source is temporarily unavailable.",
            _ => "The source returned an unsupported response.",
        };
        return new(state, reason, message);
    }

    internal static Uri Origin(Uri uri)
        => new(uri.GetLeftPart(UriPartial.Authority) + "/");

    internal static void ValidateUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0
            || (uri.Scheme != Uri.UriSchemeHttps &&
                (uri.Scheme != Uri.UriSchemeHttp || !IPAddress.TryParse(uri.Host, out var address)
                    || !IPAddress.IsLoopback(address))))
            throw new TensorSourceException(
                TensorSourceState.InvalidRequest,
                "source-uri",
                "A source must use HTTPS or a loopback HTTP address without embedded credentials.");
    }
}
