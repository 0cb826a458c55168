/*
 * Defines storage error helpers and identity rules for a PostgreSQL-backed Memory store. The store
 * is recorded as a JSON root-state blob that points at a relative root directory and carries an
 * open receipt. The code parses and validates that blob, and probes a store path to classify its
 * image as legacy, missing, unknown or supported. It also validates reader schemas, either
 * supplied directly or read from a hash-checked catalog file in a service package manifest. Schema
 * problems raise a protocol exception, and storage problems become a StorageFailure.
 */
namespace Taldenix.Search.Service.Storage;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Search.Contracts;
using Npgsql;
using static Taldenix.Search.Client.SearchStoreIdentity;

static class Errors
{
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable flow analysis that the condition is true after the
    /// call returns, so callers can use checked values without further null checks.
    /// </summary>
    internal static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition,
        string field) { if (!condition) throw Fail(StorageErrorKind.Invalid, field); }
    /// <summary>
    /// These are the PostgreSQL integrity-violation SQLSTATEs for foreign key, unique and check
    /// constraints; any other state is not treated as a constraint failure.
    /// </summary>
    internal static bool IsConstraint(PostgresException error) =>
        error.SqlState is "23503" or "23505" or "23514";
    /// <summary>
    /// The message exposes only the SQLSTATE or the exception type name, never the exception text,
    /// and the error has no field.
    /// </summary>
    internal static StorageError Unavailable(Exception? cause = null) => new(
        StorageErrorKind.MarkerIdentityUnavailable, cause is PostgresException error
            ? "The storage operation could not be completed (PostgreSQL " + error.SqlState + ")."
            : cause is null
                ? "The storage operation could not be completed."
                : "The storage operation could not be completed (" + cause.GetType().Name + ").", null);
    /// <summary>
    /// The field is kept on every error but appears in the detail text only for Invalid, for
    /// example "The storage change is invalid: name.". Unlisted kinds fall back to the generic
    /// message.
    /// </summary>
    internal static StorageFailure Fail(StorageErrorKind kind, string? field = null)
    {
        string detail = kind switch
        {
            StorageErrorKind.Invalid => "The storage change is invalid: " + field + ".",
            StorageErrorKind.StaleState => "The stored data changed before this operation completed.",
            StorageErrorKind.RetainedOwner => "The record is still required by a retained owner or record.",
            StorageErrorKind.MissingPayload => "The referenced stored payload is unavailable.",
            StorageErrorKind.KeyConflict => "This operation ID already identifies a different storage change.",
            StorageErrorKind.ConfirmedPreviousAttempt => "This operation was confirmed not committed and cannot be submitted again.",
            _ => "The storage operation could not be completed."
        };
        return new(new StorageError(kind, detail, field));
    }
}

static partial class SearchStoreIdentity
{
    internal const string LegacyDatabaseFile = "memory.sqlite3";
    internal const string Engine = "postgresql";
    internal const string ImportRequiredMessage = "memory-import-required: run scripts/memory-postgresql-import.sh with the harness quit";
    internal const string RootStateCode = "memory-root-state";
    internal const string RootStateMessage = "The committed Memory store could not be verified.";
    internal const string SchemaFailureMessage = "The incoming Memory schema metadata does not match its verified reader.";
    /// <summary>
    /// Format "N" yields 32 lowercase hex digits without hyphens, so every root built here passes
    /// ValidRoot.
    /// </summary>
    internal static string RootFor(Guid opening) => "postgresql/" + opening.ToString("N");
    /// <summary>
    /// 43 is the 11-character "postgresql/" prefix plus 32 hex digits. The lowercase comparison
    /// rejects the uppercase GUID text that TryParseExact would otherwise accept.
    /// </summary>
    internal static bool ValidRoot(string? relative) => relative is
    {
        Length: 43
    } && relative.StartsWith("postgresql/", StringComparison.Ordinal) &&
               Guid.TryParseExact(relative["postgresql/".Length..], "N", out _) &&
               relative["postgresql/".Length..] == relative["postgresql/".Length..].ToLowerInvariant();
    /// <summary>
    /// Returns null rather than throwing for malformed JSON or any failed check. A usable root
    /// needs version 1, the PostgreSQL engine, a non-empty store id, a valid root, a schema
    /// revision, a valid receipt for the same store, and a removal list whose roots are all valid.
    /// </summary>
    internal static SearchStoreRootState? ParseRoot(ReadOnlyMemory<byte> state)
    {
        try
        {
            var root = JsonSerializer.Deserialize<SearchStoreRootState>(state.Span,
                SearchJson.Options);
            return root?.Version == 1 && root.Engine == SearchStoreEngine.PostgreSql
                && root.StoreId != Guid.Empty && ValidRoot(root.RelativeRoot)
                && !string.IsNullOrEmpty(root.SchemaRevision)
                && root.Receipt is { } receipt && ValidReceipt(receipt) && receipt.StoreId == root.StoreId
                && root.Removals is not null && root.Removals.All(removal => ValidRoot(removal.RelativeRoot)) ? root : null;
        } catch (JsonException) { return null; }
    }
    internal static byte[] SerializeRoot(SearchStoreRootState root) =>
        JsonSerializer.SerializeToUtf8Bytes(root, SearchJson.Options);
    /// <summary>
    /// Throws a schema error if the reader schema is invalid. Once the reader is accepted, IO and
    /// permission failures become an Unknown result instead of propagating.
    /// </summary>
    internal static SearchStoreEvidence Probe(string storePath, ReadOnlyMemory<byte>? state,
        Guid registeredStore, SearchStoreProbeRequest request)
    {
        var readerSchema = ValidateReader(request.ReaderSchema);
        try
        {
            // With no root state, the presence of the legacy SQLite file at the store path decides
            // between Legacy and Missing.
            if (state is not { } stateBytes)
            {
                if (Exists(Path.Combine(storePath, LegacyDatabaseFile)))
                    return new(SearchStoreImageKind.Legacy, request.OperationId, registeredStore, null!, null, null, null, null, null);
                return new(SearchStoreImageKind.Missing, request.OperationId, registeredStore, null!, null, null, null, null, null);
            }
            if (ParseRoot(stateBytes) is not { } root)
                return Unknown(request.OperationId, RootStateCode, RootStateMessage);
            // The root must match the registered store, and also the requested store when the
            // request names one.
            if (root.StoreId != registeredStore ||
                (request.ExpectedStoreId is { } expected && expected != root.StoreId))
                return Unknown(request.OperationId, "StoreMismatch", "The selected Memory store identity does not match.");
            // Keeps known migrations that sort at or before the stored revision, then adds that
            // revision itself. With known a1, a2, a3 and revision a2 the result is a1, a2; with
            // revision a4 it is a1, a2, a3, a4.
            var revisions = readerSchema.KnownMigrations.Where(migration =>
                string.CompareOrdinal(migration, root.SchemaRevision) <= 0).Append(root.SchemaRevision)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var schema = new SearchStoreSchemaEvidence(Copy(readerSchema.Engine),
                Copy(readerSchema.BuildDigest), Array.AsReadOnly(revisions),
                Array.AsReadOnly(readerSchema.KnownMigrations.Select(Copy).ToArray()), null!);
            // The fingerprint is the lowercase hex SHA-256 of the raw root-state bytes, so any
            // byte change in the blob changes it.
            return new(SearchStoreImageKind.Supported, request.OperationId,
                root.StoreId, Convert.ToHexStringLower(SHA256.HashData(stateBytes.Span)), root.Receipt, schema, null, null, null);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Unknown(request.OperationId, "ProbeFailed", "The original Memory image could not be inspected.");
        }
    }
    /// <summary>
    /// Requires a committed receipt with non-empty ids, owner plugin and version text, and both
    /// digests passing Digest.
    /// </summary>
    internal static bool ValidReceipt(SearchStoreOpenReceipt value) =>
        value.Committed && value.StoreId != Guid.Empty && value.OperationId != Guid.Empty
        && value.AttemptId != Guid.Empty && !string.IsNullOrWhiteSpace(value.OwnerPluginId)
        && !string.IsNullOrWhiteSpace(value.OwnerVersion) && Digest(value.OwnerFingerprint)
        && Digest(value.ServiceBuildDigest);
    /// <summary>
    /// When build is given, the digest must equal it. When known is given, the migrations must
    /// match it as a set, regardless of order. The returned copy holds migrations sorted ordinally.
    /// </summary>
    internal static SearchStoreReaderSchema ValidateReader(
        SearchStoreReaderSchema? value, string? build = null,
        IEnumerable<string>? known = null)
    {
        if (value is null || value.Engine != Engine ||
            !Digest(value.BuildDigest) || (build is not null && value.BuildDigest != build) ||
            value.KnownMigrations is not
            {
                Count: > 0
            } ||
            value.KnownMigrations.Any(string.IsNullOrEmpty) ||
            value.KnownMigrations.Distinct(StringComparer.Ordinal).Count() != value.KnownMigrations.Count ||
            (known is not null && !value.KnownMigrations.Order(StringComparer.Ordinal)
                .SequenceEqual(known.Order(StringComparer.Ordinal), StringComparer.Ordinal)))
            throw SchemaError();
        return new SearchStoreReaderSchema(Copy(value.Engine), Copy(value.BuildDigest),
            Array.AsReadOnly(value.KnownMigrations.Order(StringComparer.Ordinal).Select(Copy).ToArray()));
    }
    /// <summary>
    /// The ReaderSchema is blanked before record equality and then compared field by field, with
    /// migrations compared in order. If either side lacks a reader schema, the requests are never
    /// equal.
    /// </summary>
    internal static bool SameRequest(SearchStoreOpenRequest left,
        SearchStoreOpenRequest right) => left with { ReaderSchema = null } ==
        right with { ReaderSchema = null } && left.ReaderSchema is { } leftReader &&
        right.ReaderSchema is { } rightReader && leftReader.Engine == rightReader.Engine &&
        leftReader.BuildDigest == rightReader.BuildDigest && leftReader.KnownMigrations.SequenceEqual(
            rightReader.KnownMigrations, StringComparer.Ordinal);
    /// <summary>
    /// With applied {a, b} and known {a, b, c}, the result is (false, true, false): Newer flags
    /// known migrations not applied, and Older flags applied ones the reader does not know.
    /// </summary>
    internal static (bool Equal, bool Newer, bool Older) Compare(
        SearchStoreSchemaEvidence value)
    {
        var reader = new HashSet<string>(value.AppliedMigrations, StringComparer.Ordinal);
        var known = new HashSet<string>(value.KnownMigrations, StringComparer.Ordinal);
        return (reader.SetEquals(known), known.Except(reader).Any(), reader.Except(known).Any());
    }
    internal static async Task<SearchStoreReaderSchema> ReadCatalogAsync(string payload,
        LocalServices.ServicePackageManifest manifest, string digest, CancellationToken token)
    {
        try
        {
            if (manifest.BuildDigest() != digest) throw SchemaError();
            // SingleOrDefault throws InvalidOperationException if the file is listed twice, and
            // the catch below turns that into a schema error.
            var catalog = manifest.Files.SingleOrDefault(file => file.Path == "store-schema.json");
            if (catalog is not { Executable: false }) throw SchemaError();
            byte[] bytes = await File.ReadAllBytesAsync(Path.Combine(payload, catalog.Path), token)
                .ConfigureAwait(false);
            // The length and hash must both match the manifest entry; the hex comparison ignores
            // case.
            if (bytes.Length != catalog.Length || !string.Equals(Convert.ToHexStringLower(
                    SHA256.HashData(bytes)), catalog.Sha256, StringComparison.OrdinalIgnoreCase)) throw SchemaError();
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Exactly two properties are allowed. A non-string engine or migration makes GetString
            // throw InvalidOperationException, and a JSON null becomes a null string that
            // ValidateReader rejects.
            if (root.ValueKind != JsonValueKind.Object ||
                root.EnumerateObject().Count() != 2 || !root.TryGetProperty("engine", out var engine) ||
                !root.TryGetProperty("knownMigrations", out var migrations) ||
                migrations.ValueKind != JsonValueKind.Array) throw SchemaError();
            return ValidateReader(new SearchStoreReaderSchema(engine.GetString()!, digest,
                migrations.EnumerateArray().Select(value => value.GetString()!).ToArray()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or JsonException or InvalidOperationException) { throw SchemaError(); }
    }
    internal static LocalServices.ServiceProtocolException SchemaError() => new(new LocalServices.Contracts.ServiceError(
        LocalServices.Contracts.ServiceErrorCode.InvalidMessage, Guid.NewGuid(), SchemaFailureMessage));
    /// <summary>
    /// Builds a distinct string instance from the characters, so returned schemas do not reuse the
    /// caller's string objects.
    /// </summary>
    static string Copy(string value) => new(value.AsSpan());
    /// <summary>
    /// GetAttributes succeeds for either a file or a directory. Exceptions other than not-found
    /// propagate, and Probe catches the IO and permission cases.
    /// </summary>
    static bool Exists(string path)
    {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Unknown evidence carries no store id, only the optional code and message.
    /// </summary>
    internal static SearchStoreEvidence Unknown(Guid operation,
        string? code = null, string? message = null) => new(SearchStoreImageKind.Unknown,
            operation, null, null!, null, null, code, message, null);
}
