
namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>
/// Process-wide visual-style authority. Only one publisher is active at a time;
/// when it is released the style falls back to the bundled default.
/// </summary>
public sealed class AppearanceState : IChangeNotifier
{
    private readonly object gate = new();
    private readonly ChangeSignal changes = new(nameof(AppearanceState));
    private AppearanceStyle current = BundledThemeCatalog.DefaultStyle;
    private Guid? owner;

    public Task<AppearanceStyle> GetAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (this.gate)
        {
            return Task.FromResult(this.current);
        }
    }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        this.changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>
    /// Claim publication for a transport-owned context. Disposing the writer is
    /// the cleanup path for disconnects and replacements.
    /// </summary>
    public Writer AcquireWriter()
    {
        lock (this.gate)
        {
            // A second claim fails while the first writer is alive; the holder must dispose it
            // before anyone else can publish.
            if (this.owner is not null)
                throw new InvalidOperationException("Appearance already has an active publisher.");

            var id = Guid.NewGuid();
            this.owner = id;
            return new Writer(this, id);
        }
    }

    private bool Apply(Guid id, AppearanceStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(style.Resources);

        lock (this.gate)
        {
            // A disposed or replaced writer keeps its old id, so its late applies return false and
            // never overwrite the current publisher's style.
            if (this.owner != id)
                return false;

            // Relies on the deep equality of AppearanceStyle, so republishing an identical style
            // reports success without notifying listeners.
            if (this.current == style)
                return true;

            this.current = style;
        }

        // Listeners are signalled outside the lock so a callback that reads the style cannot
        // deadlock against the gate.
        this.changes.Send();
        return true;
    }

    private void Release(Guid id)
    {
        bool changed;
        lock (this.gate)
        {
            // Ignores stale writers, so disposing an old writer twice or after a new claim leaves
            // the active owner untouched.
            if (this.owner != id)
                return;

            this.owner = null;
            // Releasing while already on the default resets ownership but sends no change
            // notification.
            changed = this.current != BundledThemeCatalog.DefaultStyle;
            this.current = BundledThemeCatalog.DefaultStyle;
        }

        if (changed)
            this.changes.Send();
    }

    public sealed class Writer : IDisposable
    {
        private readonly AppearanceState state;
        private readonly Guid id;

        internal Writer(AppearanceState state, Guid id)
        {
            this.state = state;
            this.id = id;
        }

        /// <summary>Publish a fully-composed style if this exact writer still owns state.</summary>
        public bool Apply(AppearanceStyle style) => this.state.Apply(this.id, style);

        public void Dispose() => this.state.Release(this.id);
    }
}
