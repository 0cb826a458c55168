/*
 * Reads, validates and fingerprints the saved pointer to a PostgreSQL-backed Memory store, and
 * wraps the two-step opening of that store. Probe turns the optional root-state bytes into
 * evidence. No bytes means a fresh or legacy SQLite image. Bytes that ParseRoot rejects, or that
 * name another store, give Unknown evidence. Accepted bytes give Known evidence with a SHA-256
 * fingerprint and an applied-migration list derived from the request's reader schema, which
 * ValidateReader checks first. SearchStoreOpening then holds the client until CommitAsync records
 * a receipt or DisposeAsync aborts, and one semaphore orders the two.
 */
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts;
using System.Security.Cryptography;

namespace Taldenix.Search.Client;

internal static class SearchStoreIdentity
{
    /// <summary>
    /// File name of the legacy SQLite store inside the store directory; both LegacyStoreId and
    /// Probe look for it there.
    /// </summary>
    internal const string LegacyDatabaseFile = "memory.sqlite3";
    internal const string Engine = "postgresql";
    internal const string ImportRequiredMessage =
        "memory-import-required: run scripts/memory-postgresql-import.sh with the harness quit";
    internal const string RootStateCode = "memory-root-state";
    internal const string RootStateMessage = "The committed Memory store could not be verified.";
    internal const string SchemaFailureMessage =
        "The incoming Memory schema metadata does not match its verified reader.";

    /// <summary>
    /// The store id a legacy SQLite store records, so that the first install registers the store
    /// under it and the import's identity check holds; null when there is no readable legacy store.
    /// </summary>
    internal static Guid? LegacyStoreId(string storePath)
    {
        var path = Path.Combine(storePath, LegacyDatabaseFile);
        if (!File.Exists(path)) return null;
        try
        {
            // The connection is read-only so the legacy file is never written, and pooling is off
            // so disposing the connection releases the file.
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT StoreId FROM store_identity";
            // ExecuteScalar gives null when the table has no row, and a non-text value becomes
            // null through the as cast. Both fail TryParse and yield null. Only the first row is
            // read.
            return Guid.TryParse(command.ExecuteScalar() as string, out var id) ? id : null;
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // A corrupt file or a missing store_identity table counts as no readable legacy store.
            // Exceptions other than SqliteException still propagate.
            return null;
        }
    }

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens, so every root is 11 + 32 = 43 characters,
    /// for example "postgresql/" followed by 32 lowercase digits.
    /// </summary>
    internal static string RootFor(Guid opening) =>
        Engine + "/" + opening.ToString("N");

    /// <summary>
    /// Accepts only the shape RootFor produces. The length is 43 and the prefix "postgresql/" is 11
    /// characters, so [11..] is the Guid part. A Guid in uppercase hex parses but fails the
    /// lowercase comparison.
    /// </summary>
    internal static bool ValidRoot(string? relative) => relative is
    {
        Length: 43
    } &&
        relative.StartsWith(Engine + "/", StringComparison.Ordinal) &&
        Guid.TryParseExact(relative[11..], "N", out _) &&
        relative[11..] == relative[11..].ToLowerInvariant();

    /// <summary>
    /// A root state is accepted only at version 1 with the PostgreSQL engine, a non-empty store id,
    /// a valid root, a non-empty schema revision, a valid receipt for the same store, and a
    /// non-null removal list whose every root is valid. Anything else returns null.
    /// </summary>
    internal static SearchStoreRootState? ParseRoot(ReadOnlyMemory<byte> state)
    {
        try
        {
            var value = System.Text.Json.JsonSerializer.Deserialize<SearchStoreRootState>(
                state.Span,
                SearchJson.Options);
            // Deserializing the JSON literal null yields null, which fails this pattern.
            return value is
            {
                Version: 1,
                Engine: SearchStoreEngine.Postgresql,
                StoreId: var storeId,
                RelativeRoot: var relative,
                SchemaRevision: not null and not "",
                Receipt: { } recorded
            } &&
                storeId != Guid.Empty &&
                ValidRoot(relative) &&
                ValidReceipt(recorded) &&
                recorded.StoreId == value.StoreId &&
                value.Removals is { } removals &&
                removals.All(removal => ValidRoot(removal.RelativeRoot))
                    ? value
                    : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON also yields null, which Probe reports as Unknown with RootStateCode.
            return null;
        }
    }

    internal static byte[] SerializeRoot(SearchStoreRootState root) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(root, SearchJson.Options);

    internal static SearchStoreEvidence Probe(
        string storePath,
        ReadOnlyMemory<byte>? state,
        Guid registeredStore,
        SearchStoreProbeRequest request)
    {
        // This runs outside the try, so an invalid reader schema throws SchemaError instead of
        // returning evidence.
        var reader = ValidateReader(request.ReaderSchema);
        try
        {
            // With no root state, the image is LegacyUnmigratable only if the SQLite file exists,
            // otherwise Fresh. Neither case carries a fingerprint or schema.
            if (state is not { } pointer)
            {
                return Exists(Path.Combine(storePath, LegacyDatabaseFile))
                    ? new(
                        SearchStoreImageKind.LegacyUnmigratable,
                        request.OperationId,
                        registeredStore,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null)
                    : new(
                        SearchStoreImageKind.Fresh,
                        request.OperationId,
                        registeredStore,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null);
            }

            if (ParseRoot(pointer) is not { } root)
            {
                return Unknown(request.OperationId, RootStateCode, RootStateMessage);
            }

            // The recorded store must match the registered store, and also the request's expected
            // id when one is given.
            if (root.StoreId != registeredStore ||
                request.ExpectedStoreId is { } expected && expected != root.StoreId)
            {
                return Unknown(
                    request.OperationId,
                    "StoreMismatch",
                    "The selected Memory store identity does not match.");
            }

            // Applied migrations are the known ones ordinally at or below the recorded revision,
            // plus the revision itself. Known {"001","002","003"} with revision "002" gives
            // ["001","002"]. Revision "004" gives ["001","002","003","004"].
            var applied = reader.KnownMigrations
                .Where(migration => string.CompareOrdinal(migration, root.SchemaRevision) <= 0)
                .Append(root.SchemaRevision)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
            var schema = new SearchStoreSchemaEvidence(
                Copy(reader.Engine),
                Copy(reader.BuildDigest),
                Array.AsReadOnly(applied),
                Array.AsReadOnly(reader.KnownMigrations.Select(Copy).ToArray()),
                null);
            return new(
                SearchStoreImageKind.Known,
                request.OperationId,
                root.StoreId,
                Convert.ToHexStringLower(SHA256.HashData(pointer.Span)),
                root.Receipt,
                schema,
                null,
                null,
                null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Exists swallows only not-found errors, so other IO or permission failures while
            // checking the legacy file end here.
            return Unknown(
                request.OperationId,
                "ProbeFailed",
                "The original Memory image could not be inspected.");
        }
    }

    /// <summary>
    /// A receipt must be committed, carry three non-empty ids and non-blank owner fields, and hold
    /// two 64-character hex digests.
    /// </summary>
    internal static bool ValidReceipt(SearchStoreOpenReceipt value) =>
        value.Committed &&
        value.StoreId != Guid.Empty &&
        value.OperationId != Guid.Empty &&
        value.AttemptId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(value.OwnerPluginId) &&
        !string.IsNullOrWhiteSpace(value.OwnerVersion) &&
        Digest(value.OwnerFingerprint) &&
        Digest(value.ServiceBuildDigest);

    /// <summary>
    /// Requires the PostgreSQL engine, a valid digest equal to build when given, and a non-empty
    /// list of distinct, non-empty migrations that matches known in any order when known is given.
    /// Returns fresh string copies with the migrations sorted ordinally.
    /// </summary>
    internal static SearchStoreReaderSchema ValidateReader(
        SearchStoreReaderSchema value,
        string? build = null,
        IEnumerable<string>? known = null)
    {
        if (value is null ||
            value.Engine != Engine ||
            !Digest(value.BuildDigest) ||
            build is not null && value.BuildDigest != build ||
            value.KnownMigrations is not { Count: > 0 } compiled ||
            compiled.Any(string.IsNullOrEmpty) ||
            compiled.Distinct(StringComparer.Ordinal).Count() != compiled.Count ||
            known is not null &&
                !compiled.Order(StringComparer.Ordinal).SequenceEqual(
                    known.Order(StringComparer.Ordinal),
                    StringComparer.Ordinal))
        {
            throw SchemaError();
        }

        return new(
            Copy(value.Engine),
            Copy(value.BuildDigest),
            Array.AsReadOnly(compiled.OrderBy(item => item, StringComparer.Ordinal).Select(Copy).ToArray()));
    }

    /// <summary>
    /// The requests are compared with ReaderSchema set to null, and the schemas are then compared
    /// field by field with migrations in the same order. If either schema is null the result is
    /// false.
    /// </summary>
    internal static bool SameRequest(
        SearchStoreOpenRequest left,
        SearchStoreOpenRequest right) =>
        left with { ReaderSchema = null } == right with { ReaderSchema = null } &&
            left.ReaderSchema is { } expectedReader &&
            right.ReaderSchema is { } providedReader &&
            expectedReader.Engine == providedReader.Engine &&
            expectedReader.BuildDigest == providedReader.BuildDigest &&
            expectedReader.KnownMigrations.SequenceEqual(
                providedReader.KnownMigrations,
                StringComparer.Ordinal);

    /// <summary>
    /// Applied {"001","004"} against known {"001","002"} gives (false, true, true): "002" is known
    /// but not applied, and "004" is applied but not known.
    /// </summary>
    internal static (bool Full, bool Future, bool Missing) Compare(SearchStoreSchemaEvidence value)
    {
        var applied = new HashSet<string>(value.AppliedMigrations, StringComparer.Ordinal);
        var known = new HashSet<string>(value.KnownMigrations, StringComparer.Ordinal);
        return (applied.SetEquals(known), known.Except(applied).Any(), applied.Except(known).Any());
    }

    internal static async Task<SearchStoreReaderSchema> ReadCatalogAsync(
        string payload,
        ServicePackageManifest manifest,
        string digest,
        CancellationToken token)
    {
        try
        {
            // The manifest must hash to the expected build digest before any of its files are
            // used.
            if (manifest.BuildDigest() != digest)
            {
                throw SchemaError();
            }
            // A duplicate catalog entry makes SingleOrDefault throw InvalidOperationException,
            // which the catch below turns into a schema error.
            var catalog = manifest.Files.SingleOrDefault(file => file.Path == "store-schema.json");
            if (catalog is null || catalog.Executable)
            {
                throw SchemaError();
            }
            var bytes = await File.ReadAllBytesAsync(Path.Combine(payload, catalog.Path), token)
                .ConfigureAwait(false);
            // The catalog bytes must match the manifest's length and SHA-256, with the hex
            // compared in either case.
            if (bytes.Length != catalog.Length ||
                !string.Equals(
                    Convert.ToHexStringLower(SHA256.HashData(bytes)),
                    catalog.Sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw SchemaError();
            }
            using var document = System.Text.Json.JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // The catalog must be an object with exactly the two properties engine and
            // knownMigrations.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                root.EnumerateObject().Count() != 2 ||
                !root.TryGetProperty("engine", out var engine) ||
                !root.TryGetProperty("knownMigrations", out var migrations) ||
                migrations.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                throw SchemaError();
            }
            // GetString throws InvalidOperationException for non-string values, which is caught
            // below. The build digest comes from the checked manifest, not from the file.
            return ValidateReader(new(
                engine.GetString()!,
                digest,
                migrations.EnumerateArray().Select(value => value.GetString()!).ToArray()));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or
            System.Text.Json.JsonException or
            InvalidOperationException)
        {
            // IO, permission, parse and shape failures all surface as the same SchemaError.
            throw SchemaError();
        }
    }

    /// <summary>
    /// Each call builds a new error carrying a fresh Guid.
    /// </summary>
    internal static ServiceProtocolException SchemaError() =>
        new(new ServiceError(
            ServiceErrorCode.Busy,
            Guid.NewGuid(),
            SchemaFailureMessage));

    private static string Copy(string value) => new(value.AsSpan());

    /// <summary>
    /// Probes with GetAttributes. A missing file or directory means false, and other exceptions
    /// reach the caller.
    /// </summary>
    private static bool Exists(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exactly 64 hex digits; Uri.IsHexDigit accepts both cases.
    /// </summary>
    internal static bool Digest(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Unknown evidence carries no store id, fingerprint, receipt or schema, only the operation and
    /// an optional code and message.
    /// </summary>
    internal static SearchStoreEvidence Unknown(
        Guid operation,
        string? code = null,
        string? message = null) => new(
        SearchStoreImageKind.Unknown,
        operation,
        null,
        null,
        null,
        null,
        code,
        message,
        null);
}

/// <summary>
/// Owns a client during an open that is not yet committed. Commit, abort and failure resolution are
/// delegates given by the creator.
/// </summary>
public sealed class SearchStoreOpening : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<SearchStoreOpenReceipt>> commit;
    private readonly Func<Task> abort;
    private readonly Func<CancellationToken, Task<SearchStoreOpeningException>> resolveFailure;
    private bool disposed;
    /// <summary>
    /// Serializes CommitAsync and DisposeAsync, so a commit cannot interleave with an abort.
    /// </summary>
    private readonly SemaphoreSlim transition = new(1, 1);

    internal SearchStoreOpening(
        SearchClient client,
        SearchStoreEvidence evidence,
        SearchStoreOpenReceipt? receipt,
        Func<CancellationToken, Task<SearchStoreOpenReceipt>> commit,
        Func<Task> abort,
        Func<CancellationToken, Task<SearchStoreOpeningException>> resolveFailure)
    {
        Client = client;
        Evidence = evidence;
        Receipt = receipt;
        this.commit = commit;
        this.abort = abort;
        this.resolveFailure = resolveFailure;
    }

    /// <summary>
    /// Not guarded by the semaphore and callable in any state.
    /// </summary>
    public Task<SearchStoreOpeningException> ResolveFailureAsync(
        CancellationToken cancellationToken = default) =>
        resolveFailure(cancellationToken);

    public SearchClient Client { get; }
    public SearchStoreOpenReceipt? Receipt { get; private set; }
    public SearchStoreEvidence Evidence { get; private set; }

    public async Task<SearchStoreOpenReceipt> CommitAsync(
        CancellationToken cancellationToken = default)
    {
        await transition.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Commit after disposal throws, because the client has already been disposed.
            ObjectDisposedException.ThrowIf(disposed, this);
            // The commit delegate runs only while no receipt exists. A receipt given to the
            // constructor skips it, and a failed commit leaves Receipt null so that disposal
            // aborts.
            Receipt ??= await commit(cancellationToken).ConfigureAwait(false);
            // Publishing and the evidence update repeat on every successful call, including
            // repeated commits.
            Client.PublishCommittedOpening();
            Evidence = Evidence with { Kind = SearchStoreImageKind.Known, StoreId = Receipt.StoreId, RecordedCommit = Receipt };
            return Receipt;
        }
        finally
        {
            transition.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await transition.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disposal runs once; later calls return at once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                // Only an uncommitted opening is aborted.
                if (Receipt is null)
                {
                    await abort().ConfigureAwait(false);
                }
            }
            finally
            {
                // The client is disposed even if abort throws.
                await Client.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            transition.Release();
        }
    }
}

/// <summary>
/// Carries the request, the pre-open fingerprint and the evidence. The message falls back to a
/// fixed text when the evidence has none.
/// </summary>
public sealed class SearchStoreOpeningException : IOException
{
    public SearchStoreOpeningException(
        SearchStoreOpenRequest request,
        string beforeImageFingerprint,
        SearchStoreEvidence evidence)
        : base(evidence.Message ?? "The selected Memory store could not complete its opening.")
    {
        Request = request;
        BeforeImageFingerprint = beforeImageFingerprint;
        Evidence = evidence;
    }

    public SearchStoreOpenRequest Request { get; }
    public string BeforeImageFingerprint { get; }
    public SearchStoreEvidence Evidence { get; }
}

/// <summary>
/// Supplies a connected SearchClient on demand.
/// </summary>
public interface ISearchServiceConnector
{
    Task<SearchClient> ConnectAsync(CancellationToken cancellationToken = default);
}
