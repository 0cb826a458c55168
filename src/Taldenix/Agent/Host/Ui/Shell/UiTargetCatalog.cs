/*
 * Keeps the live UI targets in an immutable dictionary from identity to entry, which is replaced
 * whole under a lock and read without one. Add, Update and Remove are reached through a
 * Registration handle. Each effective change publishes the affected identity on the change feed
 * after the lock is released. Readers see one consistent dictionary, and Current orders entries by
 * a counter handed out at registration, so an updated entry keeps its place.
 */
using System.Collections.Immutable;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>UI-owned mapping from stable target identities to live controls.</summary>
public sealed class UiTargetCatalog : IChangeNotifier
{
    #region Fields

    /// <summary>
    /// Serializes writers only; readers take a Volatile snapshot of current instead.
    /// </summary>
    private readonly object gate = new();
    private readonly ChangeFeed<Guid> changes = new("Changed", nameof(UiTargetCatalog), Log.Logger);
    private ImmutableDictionary<Guid, Entry> current = ImmutableDictionary<Guid, Entry>.Empty;
    /// <summary>
    /// Incremented under gate on each Add and never reset, so a control that is removed and
    /// registered again moves to the end of Current.
    /// </summary>
    private long nextOrder;

    #endregion
    #region Subscriptions

    /// <inheritdoc />
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return await changes.SubscribeAsync((_, token) => callback(token), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask<IAsyncDisposable> SubscribeTargetChangesAsync(
        Func<Guid, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    }

    #endregion
    #region Targets

    /// <summary>All current semantic descriptions ordered by live registration.</summary>
    public IReadOnlyList<UiTargetSnapshot> Current =>
        Array.AsReadOnly(Volatile.Read(in current).Values
            .OrderBy(entry => entry.Order)
            .Select(entry => entry.Snapshot).ToArray());

    /// <summary>Returns a current immutable semantic identity description, if present.</summary>
    /// <param name="id">The stable target identity.</param>
    public UiTargetSnapshot? Get(Guid id)
        => Volatile.Read(in current).GetValueOrDefault(id)?.Snapshot;

    /// <summary>The registered semantic target of a visual control, if present.</summary>
    public UiTargetSnapshot? Resolve(Control control)
        => Volatile.Read(in current).Values.FirstOrDefault(entry => ReferenceEquals(entry.Control, control))?.Snapshot;

    internal Control? ControlOf(Guid id)
        => Volatile.Read(in current).GetValueOrDefault(id)?.Control;

    /// <summary>All current targets matching a frozen target query.</summary>
    public IReadOnlyList<UiTargetSnapshot> Query(SemanticTargets query)
    {
        // A null Name matches any name, and every requested tag must appear on the target under
        // ordinal comparison, so an empty tag set matches every target; for example, tags [a]
        // match a target tagged [a, b] but not one tagged [b].
        var frozen = (SemanticTargets)PluginTargetQuerySyntax.Freeze(query);
        return Array.AsReadOnly(Current
            .Where(target => (frozen.Name is null || target.Name == frozen.Name)
                             && frozen.Tags.All(tag => target.Tags.Contains(tag, StringComparer.Ordinal)))
            .ToArray());
    }

    internal static UiTargetSnapshot Describe(
        Guid id,
        string? name,
        IReadOnlyList<string> tags,
        SurfaceScopeContext scope,
        bool composition)
    {
        if (id == Guid.Empty) throw new ArgumentException("A target identity cannot be empty.", nameof(id));
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(scope);
        // Validation runs only when a name or tag is given, so an unnamed, untagged anchor skips
        // it.
        if (name is not null || tags.Count > 0) PluginTargetQuerySyntax.ValidateSemantic(name, tags);
        if (scope.ProjectId == Guid.Empty || scope.SessionId == Guid.Empty)
            throw new ArgumentException("Provided scope identities cannot be empty.", nameof(scope));
        // Tags are de-duplicated ordinally in first-seen order; a composition target advertises
        // every SurfacePresentation value, any other target only the default one.
        return new(
            id,
            name,
            Array.AsReadOnly(tags.Distinct(StringComparer.Ordinal).ToArray()),
            scope,
            Array.AsReadOnly(composition
                ? Enum.GetValues<SurfacePresentation>()
                : [default(SurfacePresentation)]));
    }

    internal Registration Register(UiTargetSnapshot snapshot, Control control)
        => Add(snapshot, control);

    internal Registration RegisterAnchor(Control control, SurfaceScopeContext scope)
        => Add(Describe(Guid.NewGuid(), null, [], scope, false), control);

    /// <summary>
    /// The Registration is created before the lock is taken and becomes the entry's owner, so only
    /// this handle can later update or remove the entry.
    /// </summary>
    private Registration Add(UiTargetSnapshot snapshot, Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        var owner = new Registration(this, snapshot.Id);
        lock (gate)
        {
            // Both the identity and the control must be new; one control never carries two
            // identities, which keeps Resolve's first match unique.
            if (current.ContainsKey(snapshot.Id))
                throw new InvalidOperationException("The target identity is already registered.");
            if (current.Values.Any(entry => ReferenceEquals(entry.Control, control)))
                throw new InvalidOperationException("The control already has a target identity.");
            Volatile.Write(ref current, current.Add(snapshot.Id, new(snapshot, control, nextOrder++, owner)));
        }
        // Sent after the lock is released and not awaited, so subscribers never run inside gate.
        _ = changes.SendAsync(snapshot.Id);
        return owner;
    }

    private void Update(Registration owner, UiTargetSnapshot snapshot)
    {
        bool changed;
        lock (gate)
        {
            // A disposed or superseded handle, whose identity is gone or now owned by a newer
            // registration, is ignored without error.
            if (!current.TryGetValue(owner.Id, out var entry) || !ReferenceEquals(entry.Owner, owner)) return;
            if (snapshot.Id != owner.Id || snapshot.Scope != entry.Snapshot.Scope)
                throw new InvalidOperationException("Rebound targets must receive a new identity and registration.");
            // Tags are compared in order, so the same tags reordered count as a change; an
            // identical name and tag list leaves both the dictionary and the feed untouched.
            changed = snapshot.Name != entry.Snapshot.Name || !snapshot.Tags.SequenceEqual(entry.Snapshot.Tags);
            // The with expression keeps Control, Order and Owner, so the target keeps its position
            // in Current.
            if (changed) Volatile.Write(ref current, current.SetItem(owner.Id, entry with { Snapshot = snapshot }));
        }
        if (changed) _ = changes.SendAsync(owner.Id);
    }

    private void Remove(Registration owner)
    {
        lock (gate)
        {
            // A second Dispose, or one after the identity was registered again by another handle,
            // finds no owned entry and sends nothing.
            if (!current.TryGetValue(owner.Id, out var entry) || !ReferenceEquals(entry.Owner, owner)) return;
            Volatile.Write(ref current, current.Remove(owner.Id));
        }
        _ = changes.SendAsync(owner.Id);
    }

    #endregion

    private sealed record Entry(
        UiTargetSnapshot Snapshot,
        Control Control,
        long Order,
        Registration Owner);

    /// <summary>
    /// Handle returned to the registering code; Update and Dispose route back to the catalog's
    /// owner-checked methods.
    /// </summary>
    internal sealed class Registration : IDisposable
    {
        private UiTargetCatalog? catalog;
        public Registration(UiTargetCatalog catalog, Guid id)
        {
            this.catalog = catalog;
            Id = id;
        }
        internal Guid Id { get; }
        internal void Update(UiTargetSnapshot snapshot)
            => catalog?.Update(this, snapshot);
        public void Dispose() => catalog?.Remove(this);
    }
}
