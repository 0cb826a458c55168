/*
 * Keeps one inner view current for a session. StartAsync subscribes to completion-state changes
 * and runs the first attachment, and each later change runs ReattachAsync, which takes a new
 * attachment number and calls AttachAsync. AttachAsync obtains and prepares a candidate outside
 * the lock, then installs it only if its number is higher than the installed one, disposing
 * whichever view loses. Subclasses read the installed view through TryCurrent and reject stale
 * numbers with Accepts.
 */
namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Wraps the latest inner view and reattaches it whenever the completion
/// states change. A newly prepared view is published only when its attachment
/// is newer than the installed one, so delayed or overlapping stale work
/// cannot replace a newer view.
///
/// A failed reattachment ends the view only while it is still the latest
/// request; the current inner view is then disposed.
/// </summary>
internal abstract class ReattachingBackgroundView<TInner>
    : IAsyncDisposable
    where TInner : class, IAsyncDisposable
{
    /// <summary>
    /// Guards requested, installed, completions, inner, ended and disposed; every member reads or
    /// writes them only while holding it, and no await happens inside it.
    /// </summary>
    private readonly Lock gate = new();
    protected sealed record ViewEnd(
        Exception Failure,
        long Revision);
    /// <summary>
    /// Attachment fills the bits from 40 up; for example Revision(2, 5) is 2 × 2^40 + 5 =
    /// 2199023255557, and revisions of different attachments stay ordered while the inner revision
    /// is below 2^40.
    /// </summary>
    private const int AttachmentShift = 40;

    /// <summary>
    /// Both start at -1, so the first number issued is 0, and that beats the installed -1.
    /// requested is the newest number issued; installed is the number of the view held in inner.
    /// </summary>
    private long requested = -1;
    private long installed = -1;
    private IAsyncDisposable? completions;
    private TInner? inner;
    private ViewEnd? ended;
    private bool disposed;

    protected abstract Task<TInner> ObtainAsync(
        CancellationToken cancellationToken);
    protected abstract Task<Action?> PrepareAsync(
        TInner next,
        long attachment,
        CancellationToken cancellationToken);
    protected abstract ValueTask EndAsync(ViewEnd end);
    protected abstract ValueTask CloseAsync();

    /// <summary>
    /// Packs an attachment and an inner revision into one ordered revision.
    /// </summary>
    protected static long Revision(long attachment, long innerRevision)
        => (attachment << AttachmentShift) + innerRevision;

    /// <summary>
    /// Any failure, whether in subscribing or in the first attachment, disposes the whole view,
    /// including a subscription already stored, before rethrowing.
    /// </summary>
    protected async Task StartAsync(
        ISessionEvents events,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(events);

        try
        {
            IAsyncDisposable changedSubscription =
                await events.CompleteStates.SubscribeChangesAsync(
                        ReattachAsync,
                        cancellationToken)
                    .ConfigureAwait(false);
            using (Lock.Scope scope = gate.EnterScope())
            {
                completions = changedSubscription;
            }
            // Register for changes before the first attachment.
            await AttachAsync(NextAttachment(), cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            await DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns false once the view has ended but still hands out the last values; the attachment
    /// lets the caller test Accepts later.
    /// </summary>
    protected bool TryCurrent(
        out TInner? current,
        out long attachment,
        out ViewEnd? end)
    {
        using Lock.Scope scope = gate.EnterScope();
        ObjectDisposedException.ThrowIf(disposed, this);
        current = inner;
        attachment = installed;
        end = ended;
        return end is null;
    }

    protected void ThrowIfDisposed()
    {
        using Lock.Scope scope = gate.EnterScope();
        ObjectDisposedException.ThrowIf(disposed, this);
    }

    protected bool IsLive
    {
        get
        {
            using var scope = gate.EnterScope();
            return !disposed && ended is null;
        }
    }

    /// <summary>
    /// An attachment below installed belongs to a replaced view and is refused; an equal one is the
    /// installed view.
    /// </summary>
    protected bool Accepts(long attachment)
    {
        using var scope = gate.EnterScope();
        return !disposed && ended is null && attachment >= installed;
    }

    private long NextAttachment()
    {
        using Lock.Scope scope = gate.EnterScope();
        return ++requested;
    }

    /// <summary>
    /// A failure ends the view only if no newer request was issued meanwhile, because a newer
    /// attempt may still install a view. The end revision is the failed attachment plus one with
    /// inner revision 0, so attachment 3 ends at Revision(4, 0), after every revision of attachment
    /// 3.
    /// </summary>
    private async ValueTask ReattachAsync(CancellationToken cancellationToken)
    {
        long attachment;
        using (Lock.Scope scope = gate.EnterScope())
        {
            if (disposed || ended is not null)
            {
                return;
            }

            attachment = ++requested;
        }
        try
        {
            await AttachAsync(attachment, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TInner? old;
            ViewEnd end;
            using (Lock.Scope publish = gate.EnterScope())
            {
                if (disposed || ended is not null ||
                    attachment != requested)
                {
                    return;
                }

                ++attachment;
                ended = end = new ViewEnd(
                    ex,
                    Revision(attachment, 0));
                old = inner;
                inner = null;
            }
            // The old view is disposed in finally, so it is released even if EndAsync throws.
            try
            {
                await EndAsync(end)
                    .ConfigureAwait(false);
            }
            finally
            {
                if (old is not null)
                {
                    await old.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Obtaining and preparing happen without the lock, so overlapping attempts can finish in any
    /// order; the check under the lock picks the winner.
    /// </summary>
    private async Task AttachAsync(
        long attachment,
        CancellationToken cancellationToken)
    {
        TInner next = await ObtainAsync(cancellationToken)
            .ConfigureAwait(false);
        Action? deliver;
        try
        {
            deliver = await PrepareAsync(
                    next,
                    attachment,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // A candidate that failed preparation was never published, so it is disposed here.
            await next.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        TInner? old;
        bool current;
        using (Lock.Scope scope = gate.EnterScope())
        {
            // A failed attempt may retry at a higher attachment while an
            // older attempt is still in flight. Stale work must not replace
            // the view installed by a newer attachment.
            if (disposed || ended is not null ||
                attachment <= installed)
            {
                old = next;
                current = false;
            }
            else
            {
                old = inner;
                current = old is not null;
                inner = next;
                installed = attachment;
            }
        }

        // The delivery callback runs only after the lock is released and only when a previous view
        // was replaced, not on the first install.
        if (current)
        {
            deliver!();
        }

        if (old is not null)
        {
            await old.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Repeated calls return at once. Once disposed is set, ReattachAsync returns early and
    /// AttachAsync discards its candidate. CloseAsync runs in finally even if a disposal throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        TInner? old;
        IAsyncDisposable? changedSubscription;
        using (Lock.Scope scope = gate.EnterScope())
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            old = inner;
            inner = null;
            changedSubscription = completions;
            completions = null;
        }
        try
        {
            if (changedSubscription is not null)
            {
                await changedSubscription.DisposeAsync()
                    .ConfigureAwait(false);
            }
            if (old is not null)
            {
                await old.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            await CloseAsync().ConfigureAwait(false);
        }

        GC.SuppressFinalize(this);
    }
}
