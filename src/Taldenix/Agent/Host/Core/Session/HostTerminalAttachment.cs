/*
 * Presents one terminal attachment to callers while the underlying session attachment may be
 * replaced by the reattaching base view. Resizes go to the current attachment and are remembered
 * only once they succeed, and PrepareAsync replays the remembered size on each newly obtained
 * attachment. Input is a write-only stream that forwards every write and flush to whichever
 * attachment is current at that moment.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>One live terminal attachment that survives reattachment: every newly obtained
/// attachment first receives the last successfully applied size.</summary>
internal sealed class HostTerminalAttachment : ReattachingBackgroundView<IBackgroundTerminalAttachment>,
    IBackgroundTerminalAttachment {
    private readonly ICoreSessions sessions;
    private readonly Lock sizeGate = new();
    // Accessed only under sizeGate.
    private TerminalSize? size;

    /// <summary>
    /// The constructor is private, so AttachAsync is the only way to create a view, and every view
    /// has gone through StartAsync.
    /// </summary>
    private HostTerminalAttachment(ICoreSessions sessions, BackgroundResourceKey key) {
        this.sessions = sessions;
        Key = key;
        Input = new InputStream(this);
    }

    public static async Task<IBackgroundTerminalAttachment> AttachAsync(
        ICoreSessions sessions, ISessionEvents events, BackgroundResourceKey key,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(key);
        var view = new HostTerminalAttachment(sessions, key);
        // If StartAsync throws, the exception reaches the caller and no view is returned.
        await view.StartAsync(events, cancellationToken).ConfigureAwait(false);
        return view;
    }

    public BackgroundResourceKey Key { get; }
    public Stream Input { get; }

    // Delegate first, remember second on success: reattachment sends the remembered size to
    // the new attachment, so remembering a size the child rejected would replay it forever.
    public async Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default) {
        // If the view has ended, Current throws here and the remembered size stays unchanged.
        await Current().ResizeAsync(size, cancellationToken).ConfigureAwait(false);
        using Lock.Scope _ = sizeGate.EnterScope();
        this.size = size;
    }

    protected override Task<IBackgroundTerminalAttachment> ObtainAsync(CancellationToken cancellationToken) =>
        sessions.AttachBackgroundTerminalAsync(Key, cancellationToken);

    protected override async Task<Action?> PrepareAsync(
        IBackgroundTerminalAttachment next, long attachment, CancellationToken cancellationToken) {
        TerminalSize? size;
        // The size is copied under the lock and the resize runs after it is released, so sizeGate
        // is never held across an await.
        using (Lock.Scope _ = sizeGate.EnterScope()) {
            size = this.size;
        }
        // Before any successful resize the field is null, so a new attachment keeps whatever size
        // it starts with.
        if (size is not null) await next.ResizeAsync(size, cancellationToken).ConfigureAwait(false);
        return static () => { };
    }

    protected override ValueTask EndAsync(ViewEnd end) => ValueTask.CompletedTask;
    protected override ValueTask CloseAsync() => ValueTask.CompletedTask;

    private IBackgroundTerminalAttachment Current() {
        // A false result means no live attachment remains; the end's failure, if any, becomes the
        // inner exception.
        if (!TryCurrent(out IBackgroundTerminalAttachment? current, out _, out ViewEnd end))
            throw new InvalidOperationException("The terminal can no longer be attached.", end.Failure);
        return current;
    }

    private sealed class InputStream(HostTerminalAttachment view) : Stream {
        public override bool CanRead => false;
        /// <summary>
        /// This follows the view's liveness, so it can turn false after reattachment ends.
        /// </summary>
        public override bool CanWrite => view.IsLive;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException("Terminal output uses independent background output cursors.");
        public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        public override async Task FlushAsync(CancellationToken cancellationToken) =>
            await view.Current().Input.FlushAsync(cancellationToken).ConfigureAwait(false);
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,
                                                   CancellationToken cancellationToken = default) =>
            await view.Current().Input.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        protected override void Dispose(bool disposing) {
            // Disposing the input stream disposes the whole view synchronously, so closing Input
            // also ends the attachment.
            if (disposing) view.DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose(disposing);
        }
    }
}
