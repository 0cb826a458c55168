using System.Text;
using Taldenix.PostgreSQL.Inline;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;

namespace Taldenix.Search.Service.Storage;

/// <summary>
/// Owns the public Memory database's cluster and the connection pool over its <c>memory</c> schema.
/// </summary>
internal sealed class PostgreSqlStore : IAsyncDisposable
{
    // Memory owns the whole schema named "memory"; every pool's search path points at it.
    internal const string Schema = "memory";

    private readonly PostgreSqlInstance instance;
    private readonly object gate = new();
    private NpgsqlDataSource? source;
    private Guid? serverId;
    /// <summary>
    /// Chains every retired pool's disposal, so a replacement waits until earlier pools have
    /// drained.
    /// </summary>
    private Task retired = Task.CompletedTask;
    private bool disposed;
    /// <summary>
    /// The newest status seen; a delayed publish goes ahead only while this still refers to its own
    /// status.
    /// </summary>
    private PostgreSqlStatus? latest;

    private PostgreSqlStore(PostgreSqlInstance instance)
    {
        this.instance = instance;
        // The handler is subscribed before the current status is read, so a change arriving in
        // between is still handled.
        instance.StatusChanged += Changed;
        Changed(instance.Status);
    }

    internal static async Task<PostgreSqlStore> StartAsync(string root, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        return new PostgreSqlStore(await PostgreSqlInline.StartAsync(Path.GetFullPath(root), cancellationToken).ConfigureAwait(false));
    }

    internal NpgsqlDataSource DataSource
    {
        get
        {
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // Null while the server is down or a replacement waits for older pools to close;
                // callers get an IOException rather than a stale pool.
                return source ?? throw new IOException("The Memory database is unavailable.");
            }
        }
    }

    /// <summary>
    /// Builds the connection pool for a published connection string and retires the pool it
    /// replaces.  A status for the same running server keeps the pool in hand.
    /// </summary>
    private void Changed(PostgreSqlStatus status)
    {
        Task retiring;
        lock (gate)
        {
            if (disposed) return;
            latest = status;
            bool usable = status.State is PostgreSqlState.Ready && status.ConnectionString is not null;
            // A repeat status for the same running server keeps the current pool and its open
            // connections.
            if (usable && source is not null && status.ServerId == serverId) return;
            NpgsqlDataSource? outgoing = source;
            // Disposal starts outside the swap and joins the retired chain, so DisposeAsync can
            // still await it later.
            if (outgoing is not null) retired = Task.WhenAll(retired, outgoing.DisposeAsync().AsTask());
            source = null;
            serverId = null;
            if (!usable) return;
            // With nothing left draining the pool is built at once, inside the lock.
            if (retired.IsCompletedSuccessfully) { Publish(status); return; }
            retiring = retired;
        }
        // The publish runs later, once the pending pools have closed; a newer status by then makes
        // it give up.
        _ = PublishAfterAsync(retiring, status);
    }

    private async Task PublishAfterAsync(Task settled, PostgreSqlStatus status)
    {
        try { await settled.ConfigureAwait(false); }
        catch (Exception error) when (error is NpgsqlException or IOException or ObjectDisposedException)
        {
            // The outgoing pool could not close its connections; the failure is logged and the
            // replacement is still published.
            System.Diagnostics.Trace.TraceWarning("An earlier Memory connection pool failed to close ({0}).", error.GetType().Name);
        }
        lock (gate)
        {
            // Publish only while nothing newer arrived meanwhile and nothing is already in hand.
            if (disposed || !ReferenceEquals(latest, status) || source is not null) return;
            Publish(status);
        }
    }

    private void Publish(PostgreSqlStatus status)
    {
        NpgsqlDataSourceBuilder builder = new(status.ConnectionString!);
        // Every connection resolves unqualified names against the memory schema.
        builder.ConnectionStringBuilder.SearchPath = Schema;
        source = builder.Build();
        serverId = status.ServerId;
    }

    public async ValueTask DisposeAsync()
    {
        Task retiring;
        NpgsqlDataSource? live;
        lock (gate)
        {
            if (disposed) return;
            // Set under the lock so Changed and PublishAfterAsync stop building pools from here
            // on.
            disposed = true;
            live = source;
            source = null;
            retiring = retired;
        }
        // Unsubscribed before disposal, so no further status can start a new pool.
        instance.StatusChanged -= Changed;
        try
        {
            if (live is not null) await live.DisposeAsync().ConfigureAwait(false);
            // Every retired pool drains before the instance itself is released.
            await retiring.ConfigureAwait(false);
        }
        finally
        {
            await instance.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// One text value as the store returned it; <see langword="null"/> when it returned none.
/// </summary>
internal readonly record struct PostgreSqlText(string? Value);

internal static class PostgreSqlStoreValues
{
    // Stored texts can contain arbitrary user and model content, so PostgreSQL's forbidden NUL
    // crosses a fixed escape boundary on every read and write: NUL is stored as U+0001 U+0001
    // and U+0001 itself as U+0001 U+0002.
    private const char Escape = '\u0001';

    internal static string? Encode(string? value)
    {
        // Text holding neither NUL nor U+0001 is returned unchanged and unallocated.
        if (value is null || value.AsSpan().IndexOfAny('\0', Escape) < 0) return value;
        // The extra capacity leaves room for a few escapes, since each one adds one character.
        StringBuilder builder = new(value.Length + 8);
        foreach (char character in value)
            switch (character)
            {
                case '\0': builder.Append(Escape).Append('\u0001'); break;
                case Escape: builder.Append(Escape).Append('\u0002'); break;
                default: builder.Append(character); break;
            }
        return builder.ToString();
    }

    internal static string? Decode(string? value)
    {
        // Only U+0001 starts a pair, so text without it is returned as is.
        if (value is null || value.IndexOf(Escape) < 0) return value;
        StringBuilder builder = new(value.Length);
        // Decoding undoes Encode exactly; for example "a", U+0001, U+0001, "b" reads back as "a",
        // NUL, "b".
        for (int index = 0; index < value.Length; index++)
            if (value[index] != Escape) builder.Append(value[index]);
            else if (++index == value.Length) throw new InvalidDataException("A stored text value ends inside an escape pair.");
            else builder.Append(value[index] switch
            {
                '\u0001' => '\0',
                '\u0002' => Escape,
                _ => throw new InvalidDataException("A stored text value has an unknown escape pair.")
            });
        return builder.ToString();
    }

    /// <summary>
    /// Applied to a column, this makes every read and write pass through the same escape.
    /// </summary>
    internal static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<string?, string?> Converter = new(value => Encode(value), value => Decode(value));
}
