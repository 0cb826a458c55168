namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Reports the account usage an engine advertises for one recorded connection.</summary>
/// <remarks>
/// The host asks the engine to refresh as well as read: a remote holds a
/// warm connection, so it refreshes after each message. The local engine has no account and
/// always reports none.
/// </remarks>
public interface IAccountUsage : IChangeNotifier
{
    /// <summary>
    /// Gets the cached usage without a request.
    /// </summary>
    /// <param name="connectionId">The recorded connection to read.</param>
    /// <param name="cancellationToken">Token that cancels the read.</param>
    /// <returns>The cached usage, or none when the engine advertises no account.</returns>
    Task<AccountUsageView?> ReadAsync(string connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the usage from the source; used after each message.
    /// </summary>
    /// <param name="connectionId">The recorded connection to refresh.</param>
    /// <param name="afterCurrent">True when a newer observation must tell the client even if it repeats.</param>
    /// <param name="cancellationToken">Token that cancels the refresh.</param>
    /// <returns>A task that completes when the refresh has been stored.</returns>
    Task RefreshAsync(string connectionId, bool afterCurrent = false, CancellationToken cancellationToken = default);
}
