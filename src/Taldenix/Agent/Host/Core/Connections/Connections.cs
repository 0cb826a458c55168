/*
 * Persists connection definitions as one JSON object, keyed by connection id, in a credential
 * store, with a selector entry naming which of two slots, a or b, holds the current copy. Each
 * change reads the current slot, edits the entry list, writes the whole object to the other slot,
 * and checks that it reads back identically. Only then does it repoint the selector and delete the
 * old slot. One semaphore serializes every read and change on an instance. Reads split entries
 * into loadable connections and unknown ones, which keep only their id, provider id and display
 * name for display.
 */
using System.Collections.Frozen;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Taldenix.Inference.Common.Setup;
using SecureStore;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// The saved connections kept in two alternating secure-storage slots so that a write never harms
/// the one that is still current.
/// </summary>
public sealed class ConnectionStore : IDisposable
{
    /// <summary>
    /// The selector shares the slot prefix, but its suffix never clashes with a slot name, since
    /// slots are only a or b.
    /// </summary>
    private const string Selector = "connection-definitions/current";
    private const string SlotPrefix = "connection-definitions/";

    private readonly ICredentialStore credentials;
    /// <summary>
    /// Allowed provider ids, compared ordinally; an entry whose provider is missing here reads as
    /// unknown rather than failing.
    /// </summary>
    private readonly FrozenSet<string> providers;
    /// <summary>
    /// Single permit, so reads and changes on this instance never interleave and a change's
    /// read-modify-write sees no concurrent write through the same instance.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Binds the store to the credential backend and the connection-side runtime provider ids;
    /// the tensor engine entry is added automatically.
    /// </summary>
    public ConnectionStore(ICredentialStore credentials, IEnumerable<string> providers)
    {
        this.credentials = credentials;
        this.providers = (providers ?? throw new ArgumentNullException(nameof(providers))).Append("tensor-engine")
            .ToFrozenSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Reads every connection, dropping any stored under a provider id this build no longer knows.
    /// </summary>
    public async Task<IReadOnlyList<StoredConnection>> ReadAsync(CancellationToken cancellationToken = default)
    {
        var values = new List<StoredConnection>();
        // Entries whose Read returned null are left for ReadUnknownAsync.
        values.AddRange((await ReadEntriesAsync(cancellationToken).ConfigureAwait(false))
            .Where(entry => entry.Connection is not null).Select(entry => entry.Connection!));
        return values.AsReadOnly();
    }

    /// <summary>
    /// Reads the stored connections that could not be loaded, such as those whose provider this build
    /// no longer knows, with whatever displayable details the stored item holds so the row can be
    /// rendered flagged instead of discarded.
    /// </summary>
    public async Task<IReadOnlyList<UnknownConnection>> ReadUnknownAsync(
        CancellationToken cancellationToken = default)
    {
        var values = new List<UnknownConnection>();
        values.AddRange((await ReadEntriesAsync(cancellationToken).ConfigureAwait(false))
            .Where(entry => entry.Connection is null)
            .Select(entry => UnknownConnection.Parse(entry.Key, entry.Value)));
        return values.AsReadOnly();
    }

    internal async Task<IReadOnlyList<ConnectionEntry>> ReadEntriesAsync(
        CancellationToken cancellationToken = default)
    {
        // Any failure, including a corrupt selector or slot, is rethrown as a load error;
        // cancellation propagates unwrapped.
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        var (_, raw) = await this.ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
        var entries = new List<ConnectionEntry>();
        // Each entry keeps its raw key and JSON beside the parsed connection, which is null when
        // the entry cannot be loaded.
        entries.AddRange(raw.Select(item => new ConnectionEntry(item.Key, item.Value, this.Read(item.Key, item.Value))));
        return entries.AsReadOnly();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw ConnectionStorageException.Load(error);
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>
    /// Adds a connection, or replaces the one already stored under the same identifier.
    /// </summary>
    internal Task SetAsync(StoredConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The connection's own Id becomes the document key, so setting an Id that already exists
        // replaces that entry.
        return this.ChangeAsync(connection.Id, Serialize(connection), cancellationToken);
    }

    /// <summary>
    /// Removes the connection stored under the identifier, whether or not it can still be read.
    /// </summary>
    internal Task RemoveAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        // A null value tells ChangeAsync to remove; removing an absent id still rewrites the
        // document and flips slots.
        return this.ChangeAsync(connectionId, null, cancellationToken);
    }

    private async Task ChangeAsync(string key, JsonElement? value, CancellationToken cancellationToken)
    {
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (selected, items) = await this.ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // Keys are unique because ReadDocumentAsync rejects duplicates, so at most one
            // position matches; replacements stay in place and new entries go last, keeping
            // document order stable.
            var position = items.FindIndex(item => item.Key == key);
            if (value is { } element)
            {
                var updated = new KeyValuePair<string, JsonElement>(key, element);
                if (position < 0)
                {
                    items.Add(updated);
                }
                else
                {
                    items[position] = updated;
                }
            }
            else if (position >= 0)
            {
                items.RemoveAt(position);
            }

            // Alternates slots: with selector a the write goes to b, and with no selector yet
            // (selected null) the first write goes to a.
            var next = selected == "a" ? "b" : "a";
            var document = Encoding.UTF8.GetString(WriteDocument(items));
            await this.credentials.SetAsync(SlotPrefix + next, document, cancellationToken).ConfigureAwait(false);
            // Until the selector is rewritten below, readers still see the previous slot, so a
            // failed or mismatched write leaves the current definitions untouched.
            if (!StringComparer.Ordinal.Equals(
                    document, await this.credentials.GetAsync(SlotPrefix + next, cancellationToken).ConfigureAwait(false)))
            {
                throw new InvalidOperationException(
                    "The connection definitions did not read back as they were written.");
            }

            // The old slot is deleted only after the selector names the new one; on the first
            // write there is no old slot to delete.
            await this.credentials.SetAsync(Selector, next, cancellationToken).ConfigureAwait(false);
            if (selected is not null)
            {
                await this.credentials.DeleteAsync(SlotPrefix + selected, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A null value comes from RemoveAsync, so the failure is reported as a delete;
            // otherwise it is reported as a save.
            throw value is null ? ConnectionStorageException.Delete(error) : ConnectionStorageException.Save(error);
        }
        finally
        {
            this.gate.Release();
        }
    }

    private async Task<(string? Selected, List<KeyValuePair<string, JsonElement>> Items)> ReadDocumentAsync(
        CancellationToken cancellationToken)
    {
        // A missing selector means nothing has been saved yet, and it reads as an empty list with
        // no selected slot.
        var selected = await this.credentials.GetAsync(Selector, cancellationToken).ConfigureAwait(false);
        if (selected is null)
        {
            return (null, new List<KeyValuePair<string, JsonElement>>());
        }
        // An unknown selector, a selector pointing at a missing slot, a non-object root or a
        // duplicate key all throw here, and the callers wrap that as a load, save or delete
        // failure.
        if (selected is not ("a" or "b"))
        {
            throw new InvalidOperationException();
        }

        var raw = await this.credentials.GetAsync(SlotPrefix + selected, cancellationToken).ConfigureAwait(false);
        if (raw is null)
        {
            throw new InvalidOperationException();
        }

        using var document = JsonDocument.Parse(raw);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException();
        }

        var items = new List<KeyValuePair<string, JsonElement>>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new JsonException();
            }

            // Clone detaches the value from the JsonDocument, which is disposed when this method
            // returns.
            items.Add(new KeyValuePair<string, JsonElement>(property.Name, property.Value.Clone()));
        }

        return (selected, items);
    }

    /// <summary>
    /// Writes the entries as one object in list order, each raw value copied through unchanged.
    /// </summary>
    private static byte[] WriteDocument(IEnumerable<KeyValuePair<string, JsonElement>> items)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, Compact))
        {
            writer.WriteStartObject();
            foreach (var item in items)
            {
                writer.WritePropertyName(item.Key);
                item.Value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    internal static JsonElement Serialize(StoredConnection connection)
        => JsonSerializer.SerializeToElement(connection, typeof(StoredConnection), ConnectionJson.Default);

    private StoredConnection? Read(string key, JsonElement value)
    {
        try
        {
            var item = JsonSerializer.Deserialize(value, typeof(StoredConnection), ConnectionJson.Default)
                as StoredConnection;
            // An entry loads only if it deserializes, its Transport is a defined enum value and
            // its ProviderId is allowed; the document key then overrides the serialized Id. Any
            // other outcome, including a JsonException, yields null and marks the entry unknown.
            return item is null || !Enum.IsDefined(item.Transport) || !this.providers.Contains(item.ProviderId)
                ? null
                : item with { Id = key };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose() => this.gate.Dispose();

    /// <summary>
    /// No indentation is requested, so output is compact; relaxed escaping leaves non-ASCII and
    /// HTML-sensitive characters unescaped.
    /// </summary>
    private static readonly JsonWriterOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}

/// <summary>
/// Raised when loading, saving or deleting connections in secure storage fails.
/// </summary>
internal sealed class ConnectionStorageException : InvalidOperationException
{
    private ConnectionStorageException(string operation, Exception error, bool load)
        : base($"{operation} failed {ExceptionLogText.Cause(error)}")
        => this.IsLoad = load;

    /// <summary>
    /// True only for Load, so callers can tell read failures from save and delete failures.
    /// </summary>
    internal bool IsLoad { get; }

    internal static ConnectionStorageException Load(Exception error) => new(
        "Loading the connections from secure storage", error, load: true);

    internal static ConnectionStorageException Save(Exception error) => new(
        "Saving the connection to secure storage", error, load: false);

    internal static ConnectionStorageException Delete(Exception error) => new(
        "Deleting the connection from secure storage", error, load: false);
}

/// <summary>
/// Pairs a document key and its raw JSON with the connection parsed from it, or with null when it
/// cannot be loaded.
/// </summary>
internal sealed record ConnectionEntry(string Key, JsonElement Value, StoredConnection? Connection);

/// <summary>
/// A connection the host stored but cannot load, such as one under a provider this build has no
/// implementation for, carrying whatever it can still show of itself so the row can be flagged rather than vanish.
/// </summary>
public sealed record UnknownConnection(string Id, string? ProviderId, string? DisplayName)
{
    /// <summary>
    /// A value that is not a JSON object keeps only its key, with provider and display name left
    /// null.
    /// </summary>
    internal static UnknownConnection Parse(string key, JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return new UnknownConnection(key, null, null);
        }

        return new UnknownConnection(key, Named(item, nameof(ProviderId)), Named(item, nameof(DisplayName)));
    }

    /// <summary>
    /// TryGetProperty matches names case-sensitively, so a missing property, a differently cased
    /// one or a non-string value all yield null.
    /// </summary>
    private static string? Named(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}

/// <summary>
/// Everything the connections settings screen draws for one connection.
/// </summary>
public sealed record ConnectionSummary(string ConnectionId, string Name, string ProviderName,
    SetupIcon Icon, string? DefaultModelName, int? ModelCount, DateTimeOffset? LastChecked, ConnectionChip? Chip);
