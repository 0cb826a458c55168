namespace Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

/// <summary>
/// The host's shell-loaded state, shared across generations.
///
/// A plugin that starts after the shell loaded learns that through this rather than waiting for an event that has already
/// happened. The signal is remembered because the shell is marked loaded only once.
/// </summary>
public sealed class PluginShellState
{
    private readonly ChangeFeed<ShellLoaded> shellLoaded;
    private int loaded;

    public PluginShellState(Serilog.ILogger logger)
    {
        shellLoaded = new("OnShellLoaded", "PluginShellState", logger);
    }

    /// <summary>Whether the shell has been marked as loaded.</summary>
    public Task<bool> IsShellLoadedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Volatile.Read(ref loaded) != 0);
    }

    public async ValueTask<IPluginRegistration> SubscribeShellLoadedAsync(
        Func<ShellLoaded, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        await shellLoaded.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);

    public void MarkLoaded()
    {
        // Only the first call flips the flag and sends; later calls do nothing, so subscribers
        // hear it at most once.
        if (Interlocked.CompareExchange(ref loaded, 1, 0) != 0)
        {
            return;
        }

        // Not awaited: marking loaded does not wait for subscribers to finish.
        shellLoaded.SendAsync(new ShellLoaded());
    }
}

/// <summary>
/// One generation's view of the shared shell lifecycle state. The observation is owned by that generation and removed when
/// the generation retires, so sharing the signal never lets one generation observe another after retirement.
/// </summary>
public sealed class PluginShellAccess
{
    private readonly PluginShellState shell;
    private readonly PluginGenerationLifetime generation;

    internal PluginShellAccess(PluginShellState shell, PluginGenerationLifetime generation)
    {
        // Refuses a generation that is already fenced, so a retiring generation gets no new view.
        generation.ThrowIfFenced();
        this.shell = shell;
        this.generation = generation;
    }

    public async Task<bool> IsShellLoadedAsync(CancellationToken cancellationToken = default)
    {
        // The read runs under an operation tied to the generation, so its token also ends when the
        // generation retires.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await shell.IsShellLoadedAsync(operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Subscribes to the shell's loaded signal. Delivery is cancelled and the observation removed when the generation
    /// retires, and a delivery already in flight draws no new work from that retiring generation.
    /// </summary>
    public ValueTask<IPluginRegistration> SubscribeShellLoadedAsync(
        Func<ShellLoaded, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        PluginSubscription<ShellLoaded>.SubscribeAsync(
            generation,
            "OnShellLoaded",
            "PluginShellState",
            async (wrapped, token) => await shell.SubscribeShellLoadedAsync(wrapped, token).ConfigureAwait(false),
            callback,
            cancellationToken);
}
