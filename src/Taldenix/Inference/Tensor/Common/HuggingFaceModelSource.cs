/*
 * Queries the Hugging Face Hub's public HTTP API to search models, list commits on the main
 * branch, resolve one revision into a candidate with its file list, and fetch bounded byte ranges
 * of a file's contents. Every public operation runs through ExecuteAsync, which turns validation,
 * parsing, HTTP and timeout failures into a TensorSourceResult carrying a state and issue instead
 * of throwing. JSON bodies are read through ReadBoundedAsync with a 4 MiB cap before parsing.
 * Candidates are pinned to the commit the hub reports, and ReadMetadataAsync only accepts
 * artifacts whose provenance and download URI rebuild exactly from that commit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Reads public or explicitly authorised Hugging Face model metadata.</summary>
public sealed class HuggingFaceModelSource : ITensorModelSource, ITensorArtifactReader, IDisposable
{
	/// <summary>
	/// Base for every API and resolve URI; also compared against pagination links and artifact
	/// provenance, so any other origin is rejected.
	/// </summary>
	private static readonly Uri Hub = new("https://huggingface.co/");
	/// <summary>
	/// Caps JSON bodies and complete-metadata-file reads at 4 MiB.
	/// </summary>
	private const int MaximumMetadataBytes = 4 * 1024 * 1024;
	private readonly HttpClient _client;
	/// <summary>
	/// True only when the constructor created the client, so Dispose never disposes a
	/// caller-supplied HttpClient.
	/// </summary>
	private readonly bool _ownsClient;
	private readonly TensorSourceHttp _http;
	private bool _disposed;
	public HuggingFaceModelSource(HttpClient? httpClient = null, TensorSourceAccess? access = null)
	{
		_client = httpClient ?? TensorSourceHttp.CreateClient();
		_ownsClient = httpClient == null;
		_http = new(_client, access);
	}
	public string Id => "hugging-face";
	public Task<TensorSourceResult<TensorSourcePage<TensorSourceModel>>> SearchAsync(TensorSourceQuery query, CancellationToken cancellationToken = default)
		=> ExecuteAsync(async () =>
		{
			ArgumentNullException.ThrowIfNull(query);
			ValidatePage(query.PageSize, query.Continuation);
			// A null search is rejected, but an empty string passes and becomes "&search=" in the
			// query.
			if (query.Search is null || query.Search.Length > 512 || query.Search.Any(char.IsControl))
				throw new ArgumentException("Invalid search.");
			var uri = new Uri(Hub, "api/models?full=true&cardData=true&limit=" + query.PageSize.ToString(CultureInfo.InvariantCulture) + "&search=" + Uri.EscapeDataString(query.Search) + Cursor(query.Continuation));
			using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
			using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
			var values = new List<TensorSourceModel>();
			foreach (var item in document.RootElement.EnumerateArray())
				values.Add(new TensorSourceModel(RequiredRepository(item, "id"), Text(item, "sha"), License(item), Boolean(item, "private"), Gated(item)));
			return new TensorSourcePage<TensorSourceModel>(Array.AsReadOnly(values.ToArray()), NextCursor(response, uri));
		}, cancellationToken);
	public Task<TensorSourceResult<TensorSourcePage<TensorSourceRevision>>> ListRevisionsAsync(TensorRepositoryQuery query, CancellationToken cancellationToken = default)
		=> ExecuteAsync(async () =>
		{
			ArgumentNullException.ThrowIfNull(query); ValidateRepository(query.Repository); ValidatePage(query.PageSize, query.Continuation);
			// Revisions are always listed from the main branch, paged by the hub's cursor.
			var uri = new Uri(Hub, "api/models/" + EscapePath(query.Repository) + "/commits/main?limit=" + query.PageSize.ToString(CultureInfo.InvariantCulture) + Cursor(query.Continuation));
			using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
			using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
			var values = new List<TensorSourceRevision>();
			foreach (var item in document.RootElement.EnumerateArray())
			{
				var identity = Text(item, "id") ?? throw new JsonException();
				if (!IsCommit(identity)) throw new JsonException();
				// An unparseable or missing date gives a null timestamp rather than failing the
				// entry; dates without an offset are read as UTC.
				values.Add(new TensorSourceRevision(identity, DateTimeOffset.TryParse(Text(item, "date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null));
			}
			return new TensorSourcePage<TensorSourceRevision>(Array.AsReadOnly(values.ToArray()), NextCursor(response, uri));
		}, cancellationToken);
	public Task<TensorSourceResult<TensorModelCandidate>> GetCandidateAsync(TensorCandidateSelection selection, CancellationToken cancellationToken = default)
		=> FetchCandidateAsync(selection, true, cancellationToken);
	public async Task<TensorSourceResult<TensorSourcePage<TensorSourceArtifact>>> ListVariantsAsync(TensorVariantQuery query, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(query);
		// Passes an empty variant with requireVariant false, so no variant is validated or matched
		// and only the file listing is used.
		var candidate = await FetchCandidateAsync(new TensorCandidateSelection(query.Repository, query.Revision, string.Empty), false, cancellationToken).ConfigureAwait(false);
		// The state and issues are kept as they are; the artifact page carries no continuation
		// because one revision request returns every file.
		return new TensorSourceResult<TensorSourcePage<TensorSourceArtifact>>(candidate.State, candidate.Value is null ? null : new TensorSourcePage<TensorSourceArtifact>(candidate.Value.Artifacts, null), candidate.Issues);
	}
	private Task<TensorSourceResult<TensorModelCandidate>> FetchCandidateAsync(TensorCandidateSelection selection, bool requireVariant, CancellationToken cancellationToken)
		=> ExecuteAsync(async () =>
		{
			ArgumentNullException.ThrowIfNull(selection);
			ArgumentException.ThrowIfNullOrWhiteSpace(selection.Repository);
			ValidateRepository(selection.Repository);
			if (string.IsNullOrWhiteSpace(selection.Revision) || selection.Revision.Length > 256 ||
				selection.Revision.Any(char.IsControl)) throw new ArgumentException("Invalid revision.");
			if (requireVariant)
				TensorModelDefinitionValidator.ValidateRelativePath(selection.Variant);
			var uri = new Uri(Hub, "api/models/" + EscapePath(selection.Repository) + "/revision/" + Uri.EscapeDataString(selection.Revision) + "?blobs=true");
			using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
			using var document = await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
			var item = document.RootElement;
			var account = RequiredRepository(item, "id");
			if (!string.Equals(account, selection.Repository, StringComparison.OrdinalIgnoreCase)) throw new JsonException();
			var identity = Text(item, "sha") ?? throw new JsonException();
			// A 40-hex revision must match the returned sha (case-insensitively), while a branch
			// or tag name accepts whatever commit the hub resolves it to.
			if (!IsCommit(identity) || (IsCommit(selection.Revision) && !string.Equals(selection.Revision, identity, StringComparison.OrdinalIgnoreCase))) throw new JsonException();
			var modelLicense = License(item);
			var artifacts = new List<TensorSourceArtifact>();
			foreach (var artifactItem in item.GetProperty("siblings").EnumerateArray())
			{
				var path = Text(artifactItem, "rfilename") ?? throw new JsonException();
				TensorModelDefinitionValidator.ValidateRelativePath(path);
				var lfs = Property(artifactItem, "lfs");
				// The top-level size wins; the LFS size is the fallback for files stored through
				// LFS.
				var length = Number(artifactItem, "size") ?? Number(lfs, "size");
				var hash = Text(lfs, "sha256");
				// A malformed hash is dropped to null rather than failing the whole candidate.
				if (hash is not null && (hash.Length != 64 || !hash.All(Uri.IsHexDigit))) hash = null;
				if (length < 0) length = null;
				// The download URI uses the resolved commit, not the requested revision, so later
				// reads stay pinned even if a branch moves.
				artifacts.Add(new TensorSourceArtifact(path, length, hash?.ToLowerInvariant(), new TensorArtifactProvenance(Hub, account, identity, path, modelLicense), new Uri(Hub, EscapePath(account) + "/resolve/" + identity + "/" + EscapePath(path))));
			}
			if (requireVariant && !artifacts.Any(item => item.Path == selection.Variant))
				throw new TensorSourceException(TensorSourceState.NotFound, "variant-not-found", "The selected artifact is not listed at this revision.");
			// Duplicate file paths make the listing ambiguous, so the response is treated as
			// malformed.
			if (artifacts.Select(item => item.Path).Distinct(StringComparer.Ordinal).Count() != artifacts.Count) throw new JsonException();
			var gguf = Property(item, "gguf");
			var architecture = Text(gguf, "architecture") ?? Text(Property(item, "config"), "model_type");
			var contextLength = Number(gguf, "context_length");
			var template = Text(gguf, "chat_template");
			// The chat-template flag is null when absent, false when present but blank, and true
			// otherwise; the returned selection carries the canonical repository id and resolved
			// commit.
			return new TensorModelCandidate(Id, new TensorCandidateSelection(account, identity, selection.Variant), new TensorCandidateMetadata(architecture, contextLength, template is null ? null : !string.IsNullOrWhiteSpace(template)), modelLicense, Boolean(item, "private"), Gated(item), artifacts.AsReadOnly());
		}, cancellationToken);
	public Task<TensorSourceResult<TensorMetadataContent>> ReadMetadataAsync(TensorSourceArtifact artifact, TensorMetadataRead read, CancellationToken cancellationToken = default)
		=> ExecuteAsync(async () =>
		{
			ArgumentNullException.ThrowIfNull(artifact); ArgumentNullException.ThrowIfNull(read);
			ArgumentException.ThrowIfNullOrWhiteSpace(artifact.Provenance.Repository);
			ArgumentException.ThrowIfNullOrWhiteSpace(artifact.Provenance.Revision);
			ValidateRepository(artifact.Provenance.Repository);
			TensorModelDefinitionValidator.ValidateRelativePath(artifact.Path);
			// The offset check guards the end-of-range sum against overflow, e.g. Offset
			// long.MaxValue - 10 with Length 16 is rejected; complete-file reads must start at 0
			// and fit within the 4 MiB cap.
			if (artifact.Provenance.Origin != Hub || !IsCommit(artifact.Provenance.Revision) ||
				artifact.Provenance.Path != artifact.Path || read.Offset < 0 || read.Length is < 1 or > 16 * 1024 * 1024 ||
				read.Offset > long.MaxValue - read.Length || !Enum.IsDefined(read.Kind) ||
				(read.Kind == TensorMetadataReadKind.CompleteMetadataFile &&
				 (read.Offset != 0 || read.Length > MaximumMetadataBytes)))
				throw new ArgumentException("Invalid metadata inspection request.");
			var expectedUri = new Uri(Hub, EscapePath(artifact.Provenance.Repository) + "/resolve/" + artifact.Provenance.Revision + "/" + EscapePath(artifact.Path));
			// Rebuilding the URI from provenance and comparing means only hub resolve URLs at a
			// full commit can be fetched.
			if (artifact.DownloadUri != expectedUri) throw new ArgumentException("Artifact provenance does not match its source URI.");
			// HTTP ranges are inclusive, so Offset 100 and Length 50 send bytes=100-149.
			using var response = await _http.GetAsync(expectedUri, cancellationToken, new RangeHeaderValue(read.Offset, read.Offset + read.Length - 1)).ConfigureAwait(false);
			var range = response.Content.Headers.ContentRange;
			// A plain 200 is accepted only for complete-file reads; range reads must come back as
			// 206.
			var whole = response.StatusCode == HttpStatusCode.OK && read.Kind == TensorMetadataReadKind.CompleteMetadataFile;
			// Encoded bodies are refused because range offsets would not match decoded bytes; a
			// partial response must start at the requested offset, end inside the requested
			// window, and report a total length beyond its last byte.
			if (response.Content.Headers.ContentEncoding.Count != 0 ||
				(!whole && (response.StatusCode != HttpStatusCode.PartialContent || range?.Unit != "bytes" ||
				 range.From != read.Offset || range.To is null || range.To < range.From ||
				 range.To >= read.Offset + read.Length || range.Length is null || range.Length <= range.To)) ||
				response.Content.Headers.ContentLength > read.Length)
				throw new TensorSourceException(TensorSourceState.Unverified, "metadata-range", "The source did not honor the bounded metadata request.");
			var bytes = await ReadBoundedAsync(response, read.Length, cancellationToken).ConfigureAwait(false);
			// reportedLength is the whole file's size: the byte count for a full 200 response,
			// otherwise the total from Content-Range.
			var reportedLength = whole ? bytes.Length : range!.Length!.Value;
			// For bytes=100-149 answered as 100-149/5000, exactly 50 bytes must arrive and a known
			// artifact length must equal 5000.
			if ((!whole && bytes.Length != range!.To - range.From + 1) ||
				(artifact.Length is { } expected && expected != reportedLength) ||
				(read.Kind == TensorMetadataReadKind.CompleteMetadataFile && bytes.Length != reportedLength))
				throw new TensorSourceException(TensorSourceState.Unverified, "metadata-length", "The metadata response length is inconsistent or incomplete.");
			return new TensorMetadataContent(bytes, read.Offset, reportedLength);
		}, cancellationToken);
	/// <summary>
	/// Disposal and cancellation are checked before the try, so they throw to the caller; a
	/// cancellation from the caller's own token also propagates, and only other cancellations (such
	/// as a client timeout) become TransientFailure. ArgumentNullException derives from
	/// ArgumentException, so null arguments report InvalidRequest.
	/// </summary>
	private async Task<TensorSourceResult<T>> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken token) where T : class
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		token.ThrowIfCancellationRequested();
		try { return new TensorSourceResult<T>(TensorSourceState.Available, await action().ConfigureAwait(false)); }
		catch (TensorSourceException exception) { return new TensorSourceResult<T>(exception.State, null, [new TensorSourceIssue(exception.Code, exception.Message)]); }
		catch (ArgumentException exception) { return new TensorSourceResult<T>(TensorSourceState.InvalidRequest, null, [new TensorSourceIssue("source-query", "The source query or artifact path is invalid: " + exception.Message)]); }
		catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return new TensorSourceResult<T>(TensorSourceState.Malformed, null, [new TensorSourceIssue("source-metadata", "The source metadata is missing, malformed or unsupported: " + exception.Message)]); }
		catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new TensorSourceResult<T>(TensorSourceState.TransientFailure, null, [new TensorSourceIssue("source-timeout", "The source request timed out.")]); }
		catch (Exception exception) when (exception is IOException or HttpRequestException) { return new TensorSourceResult<T>(TensorSourceState.TransientFailure, null, [new TensorSourceIssue("source-read", "The source response could not be read: " + exception.Message)]); }
	}
	private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
		=> JsonDocument.Parse(await ReadBoundedAsync(response, MaximumMetadataBytes, token).ConfigureAwait(false), new JsonDocumentOptions { MaxDepth = 32 });
	private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maximumBytes, CancellationToken token)
	{
		// Rejects early on a declared Content-Length, but the loop below still enforces the cap
		// when the header is absent or wrong.
		if (response.Content.Headers.ContentLength > maximumBytes) throw new JsonException();
		await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
		using var bytes = new MemoryStream();
		byte[] buffer = new byte[16 * 1024];
		while (true)
		{
			// Requesting at most one byte past the remaining allowance detects overflow without
			// reading far beyond it: with a limit of 10 and 10 bytes held, a 1-byte read is asked
			// for and any data fails.
			int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, maximumBytes - bytes.Length + 1L)), token).ConfigureAwait(false);
			if (read == 0) break;
			if (bytes.Length + read > maximumBytes) throw new JsonException();
			bytes.Write(buffer, 0, read);
		}
		return bytes.ToArray();
	}
	/// <summary>
	/// Parses the Link header and returns the cursor of the first rel=next entry, or null when no
	/// such header or entry exists. The link must stay on the hub's origin and the requested path,
	/// with no user info, and carry exactly one non-empty cursor parameter; otherwise the page is
	/// treated as malformed.
	/// </summary>
	private static string? NextCursor(HttpResponseMessage response, Uri requested)
	{
		if (!response.Headers.TryGetValues("Link", out var links)) return null;
		// Splitting on commas assumes link targets contain no commas.
		foreach (string link in links.SelectMany(value => value.Split(',')))
		{
			if (!(link.Contains("rel=\"next\"", StringComparison.Ordinal) || link.Contains("rel=next", StringComparison.Ordinal))) continue;
			int start = link.IndexOf('<'), end = link.IndexOf('>');
			if (start < 0 || end <= start || !Uri.TryCreate(link[(start + 1)..end], UriKind.Absolute, out var next) ||
				TensorSourceHttp.Origin(next) != Hub || next.AbsolutePath != requested.AbsolutePath || next.UserInfo.Length != 0)
				throw new JsonException();
			// SingleOrDefault throws InvalidOperationException on a repeated cursor parameter,
			// which ExecuteAsync reports as Malformed.
			var cursor = next.Query.TrimStart('?').Split('&').Where(pair => pair.StartsWith("cursor=", StringComparison.Ordinal)).Select(pair => Uri.UnescapeDataString(pair[7..])).SingleOrDefault();
			if (string.IsNullOrEmpty(cursor) || cursor.Length > 8192 || cursor.Any(char.IsControl)) throw new JsonException();
			return cursor;
		}
		return null;
	}
	private static void ValidatePage(int size, string? cursor)
	{
		// Page sizes run from 1 to 100; a null cursor means the first page.
		if (size is < 1 or > 100 || (cursor is { Length: > 8192 }) || cursor?.Any(char.IsControl) == true) throw new ArgumentException("Invalid page.");
	}
	private static string Cursor(string? cursor) => cursor is null ? string.Empty : "&cursor=" + Uri.EscapeDataString(cursor);
	/// <summary>
	/// Escapes each segment but keeps the separators, so "org/my model" becomes "org/my%20model".
	/// </summary>
	private static string EscapePath(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
	private static void ValidateRepository(string repository)
	{
		// A repository is one or two segments of ASCII letters, digits, '-', '_' or '.', with no
		// empty, "." or ".." segment and at most 256 characters; "a/b/c" is rejected.
		if (string.IsNullOrWhiteSpace(repository) || repository.Length > 256 ||
			repository.Split('/').Length is < 1 or > 2 ||
			repository.Split('/').Any(part => part is "" or "." or ".." ||
				part.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_' or '.'))))
			throw new ArgumentException("Invalid repository.");
	}
	private static string RequiredRepository(JsonElement item, string key) { string value = Text(item, key) ?? throw new JsonException(); ValidateRepository(value); return value; }
	/// <summary>
	/// A full commit id is exactly 40 hex digits in either case.
	/// </summary>
	private static bool IsCommit(string value) => value.Length == 40 && value.All(Uri.IsHexDigit);
	/// <summary>
	/// Returns a default (Undefined) element when the input is not an object or lacks the key, so
	/// lookups can be chained on absent parents without throwing.
	/// </summary>
	private static JsonElement Property(JsonElement item, string name) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? value : default;
	private static string? Text(JsonElement item, string name) { var value = Property(item, name); return value.ValueKind == JsonValueKind.String ? value.GetString() : null; }
	/// <summary>
	/// Non-integers and values outside the long range give null.
	/// </summary>
	private static long? Number(JsonElement item, string name) { var value = Property(item, name); return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) ? number : null; }
	private static bool? Boolean(JsonElement item, string name) { var value = Property(item, name); return value.ValueKind == JsonValueKind.True ? true : value.ValueKind == JsonValueKind.False ? false : null; }
	private static string? License(JsonElement item) => Text(Property(item, "cardData"), "license");
	/// <summary>
	/// The hub may report gating as the strings "auto" or "manual" (both mean gated) or as a
	/// boolean; any other value gives null.
	/// </summary>
	private static bool? Gated(JsonElement item) { var gated = Text(item, "gated"); return gated is "auto" or "manual" ? true : Boolean(item, "gated"); }
	/// <summary>
	/// Idempotent; after disposal every operation throws ObjectDisposedException from ExecuteAsync.
	/// </summary>
	public void Dispose() { if (_disposed) return; _disposed = true; if (_ownsClient) _client.Dispose(); }
}
