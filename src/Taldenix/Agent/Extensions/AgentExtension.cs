namespace Taldenix.Agent.Extensions;

/// <summary>
/// Defines the root lifecycle point of a separately executed Taldenix Agent extension.
/// </summary>
public abstract class AgentExtension
{
    private ExtensionContext? context;

    /// <summary>
    /// Gets the lifetime context supplied by the extension SDK.
    /// </summary>
    /// <exception cref="InvalidOperationException">The SDK has not bound the context yet.</exception>
    public ExtensionContext Context =>
        context ?? throw new InvalidOperationException("The SDK has not bound this extension's context.");

    /// <summary>
    /// Called by the SDK before OnLoad, so Context throws until this has run. A null value is
    /// rejected before the exchange, which keeps null meaning "unbound".
    /// </summary>
    internal void Bind(ExtensionContext value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The compare-exchange makes binding atomic: of two racing calls exactly one succeeds, and
        // the first context stays in place. The loser throws instead of replacing it.
        if (Interlocked.CompareExchange(ref context, value, null) is not null)
        {
            throw new InvalidOperationException("An extension instance can only be bound once.");
        }
    }

    /// <summary>
    /// Registers the contributions of this extension after the host has received its manifest.
    /// </summary>
    /// <param name="cancellationToken">Cancels loading when the extension process is stopping.</param>
    public virtual ValueTask OnLoad(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    /// <summary>
    /// Performs graceful cleanup before the extension process exits.
    /// </summary>
    /// <remarks>
    /// Shutdown is a cooperative request. The process host always terminates the process if this method
    /// does not complete within the host's shutdown deadline.
    /// </remarks>
    /// <param name="cancellationToken">Cancels waiting for cleanup before forced termination.</param>
    public virtual ValueTask OnShutdown(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
