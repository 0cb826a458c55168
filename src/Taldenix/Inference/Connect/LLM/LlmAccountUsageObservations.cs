/*
 * Caches account usage per connection id and merges quota and credit reports so that an older
 * report does not overwrite a newer one. A caller takes a Reservation, which gets a rising order
 * number, and binds it to an LlmConnection. Binding finds the Entry for that id, or replaces it
 * when version, transport or continuation scope has changed. The resulting Binding records
 * snapshots into that Entry, and Get reads back the merged snapshot. Both do nothing once the
 * Entry is replaced or the cache is disposed, and one lock guards all shared state.
 */
using System.Diagnostics.CodeAnalysis;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// A point-in-time usage report for one connection; the three lists default to empty, so a report
/// may carry only some kinds of data.
/// </summary>
public sealed record LlmAccountUsageSnapshot
{
    public required DateTimeOffset RetrievedAt { get; init; }

    public string? Plan { get; init; }

    public string? Summary { get; init; }

    public IReadOnlyList<LlmQuotaWindow> Quotas { get; init; } = [];

    public IReadOnlyList<LlmCreditBalance> Credits { get; init; } = [];

    public IReadOnlyList<LlmUsageMetric> Metrics { get; init; } = [];
}

/// <summary>
/// In-memory cache for account usage and quota observed per connection.
/// </summary>
public sealed class LlmAccountUsageObservations : IDisposable
{
    /// <summary>
    /// Guards _entries, _resolutionOrder, _disposed and every Entry's fields; in this class Entries
    /// are read or changed only while it is held.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _entries =
        new(StringComparer.Ordinal);
    private long _resolutionOrder;
    private bool _disposed;

    internal Reservation Reserve(string connectionId)
    {
        lock (this._gate)
        {
            // checked makes the counter throw OverflowException instead of wrapping to a negative
            // order that would lose every comparison in Bind; the first reservation gets 1.
            return new(this, connectionId, checked(++this._resolutionOrder));
        }
    }

    private Binding Bind(Reservation reservation, LlmConnection connection)
    {
        // Computed outside the lock; together with Version and Transport it decides whether the
        // cached Entry still describes this connection.
        string scope = ProviderContinuationStateCodec.Scope(connection);
        string connectionId = reservation.ConnectionId;
        lock (this._gate)
        {
            if (_disposed) return new Binding(this, connectionId, null);
            if (!_entries.TryGetValue(connectionId, out Entry? entry) ||
                entry.Version != connection.Version ||
                entry.Transport != connection.Transport ||
                entry.Scope != scope)
            {
                // A reservation older than the one that last resolved this id must not replace the
                // newer Entry: with entry.ResolutionOrder 5, reservation 3 gets a null binding, so
                // its Get returns null and its Record is dropped.
                if (entry is not null &&
                    reservation.Order < entry.ResolutionOrder)
                    return new Binding(this, connectionId, null);
                // Empties the outgoing Entry so Bindings still holding it see no data; Record
                // rejects them as well, because the dictionary now points to the new Entry.
                entry?.Clear();
                entry = new Entry(
                    connection.Version,
                    connection.Transport,
                    scope,
                    reservation.Order
                );
                _entries[connectionId] = entry;
            }

            // Only ever raised: order 7 on an entry at 5 leaves 7, while order 4 under an
            // unchanged configuration still binds but leaves 5.
            entry.ResolutionOrder =
                Math.Max(entry.ResolutionOrder, reservation.Order);
            return new Binding(this, connectionId, entry);
        }
    }

    private LlmAccountUsageSnapshot? Get(
        Reservation reservation, LlmConnection connection
    )
    {
        Binding binding = Bind(reservation, connection);
        lock (this._gate)
        {
            // Checks again under the lock because another thread may have rebound or disposed
            // after Bind; a null binding never matches a stored Entry, so it yields null.
            return !_disposed &&
                _entries.TryGetValue(reservation.ConnectionId, out Entry? entry) &&
                ReferenceEquals(entry, binding.Entry)
                ? entry.Snapshot
                : null;
        }
    }

    private void Record(Binding binding, LlmAccountUsageSnapshot snapshot)
    {
        lock (this._gate)
        {
            // Writes only into the Entry this binding was issued for; a stale, empty or
            // post-dispose binding discards the snapshot.
            if (_disposed || binding.Entry is null ||
                !_entries.TryGetValue(binding.ConnectionId, out Entry? entry) ||
                !ReferenceEquals(entry, binding.Entry)) return;
            // Merged per id: the incoming window replaces the cached one unless both carry
            // ObservedAt and the cached one is strictly later, so ties and missing timestamps let
            // the incoming one win; ids absent from the snapshot are kept.
            foreach (LlmQuotaWindow next in snapshot.Quotas)
            {
                if (entry.Quotas.TryGetValue(next.Id, out LlmQuotaWindow? current) &&
                    current.Observation?.ObservedAt is { } currentAt &&
                    next.Observation?.ObservedAt is { } nextAt && currentAt > nextAt)
                    continue;
                entry.Quotas[next.Id] = next;
            }

            foreach (LlmCreditBalance next in snapshot.Credits)
            {
                if (entry.Credits.TryGetValue(next.Id, out LlmCreditBalance? current) &&
                    current.Observation?.ObservedAt is { } currentAt &&
                    next.Observation?.ObservedAt is { } nextAt && currentAt > nextAt)
                    continue;
                entry.Credits[next.Id] = next;
            }

            // Plan, Summary and Metrics come whole from whichever report has the later
            // RetrievedAt, or from the incoming one on a tie or an empty cache. Quotas and Credits
            // are new read-only arrays copied from the merged dictionaries, so later merges don't
            // change snapshots already handed out.
            entry.Snapshot = new LlmAccountUsageSnapshot
            {
                RetrievedAt =
                    entry.Snapshot?.RetrievedAt is { } previousAt &&
                    previousAt > snapshot.RetrievedAt ? entry.Snapshot.RetrievedAt :
                    snapshot.RetrievedAt,
                Plan = entry.Snapshot?.RetrievedAt > snapshot.RetrievedAt
                    ? entry.Snapshot!.Plan : snapshot.Plan,
                Summary = entry.Snapshot?.RetrievedAt > snapshot.RetrievedAt
                    ? entry.Snapshot!.Summary : snapshot.Summary,
                Metrics = entry.Snapshot?.RetrievedAt > snapshot.RetrievedAt
                    ? entry.Snapshot!.Metrics : snapshot.Metrics,
                Quotas = Array.AsReadOnly(entry.Quotas.Values.ToArray()),
                Credits = Array.AsReadOnly(entry.Credits.Values.ToArray())
            };
        }
    }

    public void Dispose()
    {
        lock (this._gate)
        {
            // From here on, Bind returns only null bindings, and Get and Record return early, so
            // every existing Reservation and Binding stops reading and recording.
            _disposed = true;
            foreach (Entry entry in _entries.Values) entry.Clear();
            _entries.Clear();
        }
    }

    /// <summary>
    /// Carries the order number taken from Reserve and routes Bind and Get back to the owning
    /// cache.
    /// </summary>
    internal sealed class Reservation : IDisposable, IAsyncDisposable
    {
        private readonly LlmAccountUsageObservations _owner;
        public Reservation(
            LlmAccountUsageObservations owner, string connectionId, long order
        )
        {
            this._owner = owner;
            ConnectionId = connectionId;
            Order = order;
        }

        internal string ConnectionId { get; }

        internal long Order { get; }

        internal Binding Bind(LlmConnection connection) =>
            _owner.Bind(this, connection);

        internal LlmAccountUsageSnapshot? Get(LlmConnection connection) =>
            _owner.Get(this, connection);

        /// <summary>A reservation holds only its order: ending it releases nothing.</summary>
        public void Dispose() { }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// The result of Bind; a null Entry means anything recorded through it is ignored.
    /// </summary>
    internal sealed class Binding
    {
        /// <summary>Binds to no observation: a connection built outside the provider service records nothing.</summary>
        internal static Binding None { get; } = new(new LlmAccountUsageObservations(), string.Empty, null);

        private readonly LlmAccountUsageObservations _owner;
        public Binding(
            LlmAccountUsageObservations owner, string connectionId,
            Entry? entry
        )
        {
            this._owner = owner;
            ConnectionId = connectionId;
            Entry = entry;
        }

        internal string ConnectionId { get; }

        internal Entry? Entry { get; }

        internal void Record(LlmAccountUsageSnapshot snapshot) =>
            _owner.Record(this, snapshot);
    }

    /// <summary>
    /// The cached state for one connection id; it stays valid only for the Version, Transport and
    /// Scope it was created with.
    /// </summary>
    internal sealed class Entry
    {
        public Entry(
            string version, LlmTransport transport, string scope, long resolutionOrder
        )
        {
            this.Version = version;
            this.Transport = transport;
            this.Scope = scope;
            this.ResolutionOrder = resolutionOrder;
            this.Quotas = new Dictionary<string, LlmQuotaWindow>(StringComparer.Ordinal);
            this.Credits = new Dictionary<string, LlmCreditBalance>(StringComparer.Ordinal);
        }

        internal string Version { get; }

        internal LlmTransport Transport { get; }

        internal string Scope { get; }

        /// <summary>
        /// The highest reservation order that has bound to this entry; Bind compares it to refuse
        /// stale reservations.
        /// </summary>
        internal long ResolutionOrder { get; set; }

        internal Dictionary<string, LlmQuotaWindow> Quotas { get; }

        internal Dictionary<string, LlmCreditBalance> Credits { get; }

        /// <summary>
        /// Null until the first accepted Record, and null again after Clear.
        /// </summary>
        internal LlmAccountUsageSnapshot? Snapshot { get; set; }

        internal void Clear()
        {
            this.Quotas.Clear();
            this.Credits.Clear();
            Snapshot = null;
        }
    }
}
