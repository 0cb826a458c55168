using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taldenix.Tickets.Jira;

/// <summary>
/// The only place that speaks to Jira: the cloud ID, the scoped gateway URL, the Basic
/// credential, the byte bound, and the retry.
/// </summary>
internal sealed partial class JiraTransport
{
	/// <summary>Scoped tokens are spent through the gateway: <c>https://api.atlassian.com/ex/jira/{cloudId}{path}</c>.</summary>
	private static readonly Uri Gateway = new("https://api.atlassian.com/ex/jira/");

	private const int MaxRedirects = 3;

	private readonly ConcurrentDictionary<string, string> _cloudIds = new(StringComparer.Ordinal);
	private readonly HttpClient _http;
	private readonly IJiraCredentialSource _credentials;
	private readonly JiraTrackerOptions _options;

	public JiraTransport(HttpClient http, IJiraCredentialSource credentials, JiraTrackerOptions options)
	{
		_http = http;
		_credentials = credentials;
		_options = options;
	}

	public Uri SiteUrl => _options.SiteUrl;

	/// <summary>Replaces the back-off sleep, so a test does not wait for it.</summary>
	internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

	/// <param name="body">A JSON object sent through <see cref="JsonNode.ToJsonString()"/>, or <c>null</c> for a call that has none.</param>
	/// <remarks>
	/// <paramref name="pathAndQuery"/> is relative to the instance, begins with <c>/</c>, and
	/// already carries every value it needs escaped: a key through <see cref="Key"/>, an ID
	/// through <see cref="CommentId"/> or <see cref="AttachmentId"/>. A dynamic request line is
	/// otherwise an injection: extra query parameters, or a path segment that takes the call
	/// elsewhere.
	/// </remarks>
	public Task<JsonElement> SendAsync(HttpMethod method, string pathAndQuery, JsonNode? body, CancellationToken cancellationToken)
		=> SendCoreAsync(method, pathAndQuery,
			request => request.Content = body is null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
			"application/json", HttpCompletionOption.ResponseContentRead, ReadJsonAsync, cancellationToken);

	/// <summary>Uploads an attachment the way Jira spells it: a multipart part named <c>file</c>, with <c>X-Atlassian-Token: no-check</c> because Jira refuses the multipart upload without it.</summary>
	public Task<JsonElement> SendFileAsync(string pathAndQuery, string fileName, byte[] data, CancellationToken cancellationToken)
		=> SendCoreAsync(HttpMethod.Post, pathAndQuery,
			request =>
			{
				var content = new ByteArrayContent(data);
				content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
				request.Content = new MultipartFormDataContent { { content, "file", fileName } };
				request.Headers.Add("X-Atlassian-Token", "no-check");
			},
			"application/json", HttpCompletionOption.ResponseContentRead, ReadJsonAsync, cancellationToken);

	/// <summary>
	/// Downloads an attachment's bytes through the credential. A redirect is followed, and the
	/// credential goes with a hop only while it stays on the host that was asked.
	/// </summary>
	public Task<byte[]> ReadBytesAsync(string pathAndQuery, long maxBytes, CancellationToken cancellationToken)
		=> SendCoreAsync(HttpMethod.Get, pathAndQuery, _ => { }, "*/*", HttpCompletionOption.ResponseHeadersRead,
			(response, operation, token) => ReadBoundedAsync(response, operation, maxBytes, token), cancellationToken);

	/// <summary>
	/// Requests the resource the redirect pointed to and hands its body back. Only HTTPS
	/// targets are followed, and the <c>Authorization</c> header is attached only to a target
	/// with the same scheme and server as the original request.
	/// </summary>
	private async Task<T> FollowAsync<T>(
		Uri target, Uri origin, string? authorization, string accept, HttpCompletionOption completion,
		Func<HttpResponseMessage, string, CancellationToken, Task<T>> readBody, string operation,
		CancellationToken cancellationToken)
	{
		// hop counts requests made here. With MaxRedirects at 3, at most two redirects from this
		// loop are followed before the third redirect response is reported as a failure.
		for (int hop = 1; ; hop++)
		{
			if (target.Scheme != Uri.UriSchemeHttps)
				throw new TicketProviderException(TicketFailureKind.Protocol, operation,
					$"Jira {operation} redirected to a non-HTTPS address.");

			using var request = new HttpRequestMessage(HttpMethod.Get, target);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
			// The credential goes only to the host that was asked; any other host gets the
			// request without it.
			if (authorization is not null && Uri.Compare(target, origin,
				    UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
				request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authorization);

			using var response = await _http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);

			if (response.IsSuccessStatusCode)
				return await readBody(response, operation, cancellationToken).ConfigureAwait(false);

			// Location may be relative: it is resolved against the URL that was asked. A storage
			// host may hand back its own redirect, so a few hops are followed.
			int code = (int)response.StatusCode;
			// A 3xx with no Location header, or one past the hop limit, falls through to the
			// failure report.
			if (code is >= 300 and < 400 && response.Headers.Location is { } location && hop < MaxRedirects)
			{
				// Each hop resolves against the current target, not the first URL, so a relative
				// Location from a storage host stays on that host.
				target = new Uri(target, location);
				continue;
			}

			// Redirect hops are not retried. A throttled or failed hop is reported at once.
			throw await FailureAsync(response, operation, RetryAfter(response), cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task<T> SendCoreAsync<T>(
		HttpMethod method, string pathAndQuery, Action<HttpRequestMessage> prepare,
		string accept, HttpCompletionOption completion,
		Func<HttpResponseMessage, string, CancellationToken, Task<T>> readBody,
		CancellationToken cancellationToken)
	{
		// The operation name keeps the method and path and drops the query, so a search's
		// parameters never reach an exception message or a failure report.
		string operation = method.Method + ' ' + pathAndQuery.Split('?', 2)[0];

		string? authorization = null;
		if (_credentials is not null)
		{
			var credential = await _credentials.GetAsync(cancellationToken).ConfigureAwait(false)
				?? throw new TicketProviderException(TicketFailureKind.CredentialMissing, operation,
					"No Jira credential is stored. The provider needs the account email and a scoped API token.");
			// Basic credential over UTF-8 "email:token". Computed once per call, so every retry
			// and same-host redirect hop reuses it without asking the source again.
			authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credential.Email}:{credential.ApiToken}"));
		}

		// A configured cloud ID skips discovery entirely. Either way the value is checked before
		// it becomes a path segment under the gateway.
		string cloudId = _options.CloudId ?? await CloudIdAsync(operation, cancellationToken).ConfigureAwait(false);
		// Only ASCII letters, digits and hyphens pass, so a value from the tenant document cannot
		// add a slash, query or dot segment to the gateway URL.
		if (cloudId.Length == 0 || !cloudId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-'))
			throw new TicketProviderException(TicketFailureKind.Configuration, operation, "Jira returned an invalid cloud ID.");

		// Gateway ends with a slash and pathAndQuery begins with one. Resolving "cloudId/rest/..."
		// against it therefore appends to /ex/jira/ rather than replacing the last segment.
		Uri uri = new(Gateway, cloudId + pathAndQuery);
		// Only GET counts as a read. Every other method is a write, so a lost response or a 5xx on
		// it is never retried.
		bool read = method == HttpMethod.Get;

		// Retried on 429, and on a server error or a missing response for a read. An ambiguous
		// write is reported to the caller rather than repeated: a failed create may still have
		// made the ticket.
		for (int attempt = 1; ; attempt++)
		{
			// A fresh request is built each attempt because an HttpRequestMessage cannot be sent
			// twice. prepare also rebuilds the content each time.
			using var request = new HttpRequestMessage(method, uri);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
			if (authorization is not null)
				request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authorization);
			prepare(request);

			// Outside the `using` below on purpose: the catch sits around the send alone.
			HttpResponseMessage response;
			try
			{
				response = await _http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
				&& !cancellationToken.IsCancellationRequested)
			{
				if (!read)
					throw new TicketProviderException(TicketFailureKind.OutcomeUnknown, operation,
						$"Jira {operation} got no response, so whether it acted is unknown. Read the ticket before repeating it.", innerException: ex);
				if (attempt >= _options.MaxAttempts)
					throw new TicketProviderException(TicketFailureKind.ServiceUnavailable, operation,
						$"Jira {operation} could not be reached after {attempt} attempts.", innerException: ex);
				// No Retry-After exists without a response, so the doubling schedule alone sets
				// the wait.
				await Delay(Backoff(attempt, null), cancellationToken).ConfigureAwait(false);
				continue;
			}

			using (response)
			{
				int code = (int)response.StatusCode;
				if (response.IsSuccessStatusCode)
					return await readBody(response, operation, cancellationToken).ConfigureAwait(false);

				// A redirect on a read is followed, with the credential only while it stays on
				// the same host; a redirect on a write is reported as a failure.
				if (read && code is >= 300 and < 400 && response.Headers.Location is { } next)
					return await this.FollowAsync(new Uri(uri, next), uri, authorization, accept,
						completion, readBody, operation, cancellationToken).ConfigureAwait(false);

				var retryAfter = RetryAfter(response);
				// 429 is retried for writes too, because a throttled request was refused before
				// Jira acted. 5xx is retried only for reads.
				if ((response.StatusCode == HttpStatusCode.TooManyRequests || code >= 500 && read)
					&& attempt < _options.MaxAttempts)
				{
					await Delay(Backoff(attempt, retryAfter), cancellationToken).ConfigureAwait(false);
					continue;
				}

				// Once attempts run out, the last response's status and Retry-After go to the
				// caller inside the exception.
				throw await FailureAsync(response, operation, retryAfter, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	// A key or ID is spliced into a path, where a slash or a dot segment would send the call
	// elsewhere, so it is matched and escaped before it is placed between the slashes.
	public static string Key(string key, string? name = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(key, name ?? nameof(key));
		// The pattern admits a letter, then letters, digits or underscores, a hyphen and digits,
		// for example ABC-123. A slash, dot or percent sign never passes, and escaping afterwards
		// is a second guard.
		if (!KeyPattern().IsMatch(key))
			throw new ArgumentException($"'{key}' is not a ticket key such as ABC-123.", name ?? nameof(key));
		return Uri.EscapeDataString(key);
	}

	public static string AttachmentId(string id)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		// Attachment and comment IDs share the digits-only pattern.
		if (!CommentIdPattern().IsMatch(id))
			throw new ArgumentException($"'{id}' is not a Jira attachment ID.", nameof(id));
		return Uri.EscapeDataString(id);
	}

	public static string CommentId(string id)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		if (!CommentIdPattern().IsMatch(id))
			throw new ArgumentException($"'{id}' is not a Jira comment ID.", nameof(id));
		return Uri.EscapeDataString(id);
	}

	private async Task<string> CloudIdAsync(string operation, CancellationToken cancellationToken)
	{
		string site = _options.SiteUrl.AbsoluteUri.TrimEnd('/');
		// A resolved ID is cached for the lifetime of this transport. A failed lookup is not
		// cached, so the next call asks again.
		if (_cloudIds.TryGetValue(site, out string? cached)) return cached;

		// Unauthenticated by design: tenant info is the public document an instance serves so
		// that its tenant ID can be found before there is anything to authenticate to.
		using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(site + "/_edge/tenant_info"));
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

		// A non-success status, a non-object body, a missing or non-string cloudId, and a
		// transport failure all end in the same configuration error below.
		string? cloudId = null;
		try
		{
			using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				JsonElement document = await ReadJsonAsync(response, operation, cancellationToken).ConfigureAwait(false);
				cloudId = document.ValueKind == JsonValueKind.Object
					&& document.TryGetProperty("cloudId", out JsonElement id) && id.ValueKind == JsonValueKind.String
					? id.GetString() : null;
			}
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
			&& !cancellationToken.IsCancellationRequested)
		{
			cloudId = null;
		}

		if (string.IsNullOrWhiteSpace(cloudId))
			throw new TicketProviderException(TicketFailureKind.Configuration, operation,
				$"Could not resolve the Jira cloud ID from {site}/_edge/tenant_info. Check the site URL, or configure the cloud ID.");

		// GetOrAdd keeps whichever value two concurrent lookups stored first, so every caller sees
		// one ID per site.
		return _cloudIds.GetOrAdd(site, cloudId);
	}

	private TimeSpan Backoff(int attempt, TimeSpan? retryAfter)
	{
		// Without Retry-After the wait doubles from one second: attempt 1 waits 1 s, attempt 3
		// waits 4 s.
		var delay = retryAfter ?? TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
		return delay > _options.MaxRetryDelay ? _options.MaxRetryDelay : delay;
	}

	private static TimeSpan? RetryAfter(HttpResponseMessage response)
	{
		RetryConditionHeaderValue? value = response.Headers.RetryAfter;
		if (value?.Delta is { } delta) return delta;
		if (value?.Date is { } date)
		{
			// An HTTP-date already in the past gives a zero wait, so the retry follows at once.
			TimeSpan wait = date - DateTimeOffset.UtcNow;
			return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
		}
		return null;
	}

	/// <remarks>
	/// The declared length is checked before the body is read, and the body is then bounded
	/// as it streams in.
	/// </remarks>
	private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, string operation, long maxBytes, CancellationToken cancellationToken)
	{
		// A declared length over the limit is refused before any body byte is read. An honest
		// server costs nothing to refuse.
		if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
			throw TooLarge(operation, maxBytes);

		await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		return await ReadBoundedAsync(stream, maxBytes, () => TooLarge(operation, maxBytes), cancellationToken).ConfigureAwait(false);
	}

	/// <remarks>
	/// A server that declares no length cannot spend the memory by leaving the value out: the
	/// running total is checked as every chunk arrives, and the stream is left at the point it
	/// was refused rather than read to its end.
	/// </remarks>
	public static async Task<byte[]> ReadBoundedAsync(Stream stream, long maxBytes,
		Func<TicketProviderException> tooLarge, CancellationToken cancellationToken)
	{
		using var buffer = new MemoryStream();
		// 81920 bytes per read keeps each chunk below the large object heap threshold.
		var chunk = new byte[81920];
		int read;
		while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
		{
			// The check runs before the write, so the buffer never holds more than maxBytes. A
			// body of exactly maxBytes is accepted.
			if (buffer.Length + read > maxBytes) throw tooLarge();
			buffer.Write(chunk, 0, read);
		}
		return buffer.ToArray();
	}

	private static TicketProviderException TooLarge(string operation, long maxBytes)
		=> new(TicketFailureKind.TooLarge, operation,
			$"Jira {operation} returned more than {maxBytes} bytes, the read limit.");

	private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, string operation, CancellationToken cancellationToken)
	{
		string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		// An empty or whitespace body, as from a 204, yields a default JsonElement whose ValueKind
		// is Undefined rather than a parse error.
		if (string.IsNullOrWhiteSpace(content)) return default;
		try
		{
			return JsonElement.Parse(content);
		}
		catch (JsonException ex)
		{
			throw new TicketProviderException(TicketFailureKind.Protocol, operation,
				$"Jira {operation} returned a body that is not JSON.", (int)response.StatusCode, innerException: ex);
		}
	}

	/// <summary>The standard error body: the errors spell out what was wrong.</summary>
	private static async Task<TicketProviderException> FailureAsync(HttpResponseMessage response, string operation, TimeSpan? retryAfter, CancellationToken cancellationToken)
	{
		int code = (int)response.StatusCode;
		var details = new List<string>();
		try
		{
			JsonElement error = await ReadJsonAsync(response, operation, cancellationToken).ConfigureAwait(false);
			if (error.ValueKind == JsonValueKind.Object)
			{
				if (error.TryGetProperty("errorMessages", out JsonElement messages) && messages.ValueKind == JsonValueKind.Array)
					details.AddRange(messages.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.String).Select(m => m.GetString()!));
				if (error.TryGetProperty("errors", out JsonElement fields) && fields.ValueKind == JsonValueKind.Object)
					details.AddRange(fields.EnumerateObject().Select(e => $"{e.Name}: {e.Value}"));
			}
		}
		catch (TicketProviderException) { }

		(TicketFailureKind kind, string meaning) = code switch
		{
			401 => (TicketFailureKind.Unauthorized, "The credential is wrong, or its token lacks the scopes read:jira-work, write:jira-work and read:jira-user."),
			403 => (TicketFailureKind.Forbidden, "The credential works and lacks permission for this operation."),
			404 => (TicketFailureKind.NotFound, "The issue does not exist, or the credential cannot see it: Jira hides what a caller cannot access."),
			429 => (TicketFailureKind.RateLimited, "Jira is rate limiting the credential."),
			>= 500 => (TicketFailureKind.ServiceUnavailable, "Jira failed to answer."),
			_ => (TicketFailureKind.InvalidRequest, "Jira rejected the request."),
		};

		string detail = details.Count > 0 ? ' ' + string.Join(" ", details) : "";
		// Retry-After is carried only for a rate-limit failure. For example, 30.4 seconds is shown
		// as "Retry after 30 s."
		string retry = kind == TicketFailureKind.RateLimited && retryAfter is { } wait
			? $" Retry after {wait.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s." : "";

		return new TicketProviderException(kind, operation,
			$"Jira {operation} failed with HTTP {code}. {meaning}{detail}{retry}",
			code, details, kind == TicketFailureKind.RateLimited ? retryAfter : null);
	}

	[GeneratedRegex("^[A-Za-z][A-Za-z0-9_]*-[0-9]+$")]
	private static partial Regex KeyPattern();

	[GeneratedRegex("^[0-9]+$")]
	private static partial Regex CommentIdPattern();
}
