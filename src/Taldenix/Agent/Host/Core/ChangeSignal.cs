#nullable enable
using Serilog;

namespace Taldenix.Agent.Host.Core;

/// <summary>
/// Valueless retained/replayed feed.
/// Implemented through <see cref="ChangeFeed{T}"/>
/// so signals share subscriber replay, isolation,
/// and terminal cleanup; callbacks may read the current snapshot
/// but must not retain it after callback return.
/// </summary>
public sealed class ChangeSignal
{
    private readonly ChangeFeed<bool> changes;

    public ChangeSignal(string owner, ILogger? logger = null)
    {
        this.changes = new ChangeFeed<bool>("Changed", owner, logger ?? Log.Logger);
    }

    public async ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return await this.changes.SubscribeAsync(
            (_, token) => callback(token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The send is not awaited; delivery continues after Send returns.
    /// </summary>
    public void Send() => this.changes.SendAsync(true);
    internal ValueTask CloseAsync() => this.changes.CloseAsync();

    internal Task WaitForClosedDrainAsync(
        CancellationToken cancellationToken = default) =>
        this.changes.WaitForClosedDrainAsync(cancellationToken);

    internal void ThrowIfDrainReentrant() => this.changes.ThrowIfDrainReentrant();
}
