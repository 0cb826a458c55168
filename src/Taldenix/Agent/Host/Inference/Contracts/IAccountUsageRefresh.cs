namespace Taldenix.Agent.Host.Inference.Contracts;

/// <summary>
/// Refreshes a connection's account usage standing.
/// </summary>
public interface IAccountUsageRefresh
{
    /// <summary>
    /// Reloads the connection's account standing.
    /// </summary>
    Task RefreshAsync(
        string connectionId,
        bool afterCurrent,
        CancellationToken cancellationToken);
}
