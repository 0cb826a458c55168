using System.Threading;
using System.Threading.Tasks;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// Provides the generic client-owned connect and launch semantics.
/// </summary>
public interface IServiceConnector
{
    /// <summary>
    /// Connects to an available service.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The connected established subscription.</returns>
    Task<IServiceSubscription> ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets accumulated crash-budget credits.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task ResetCrashBudgetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks an installed family service to stop.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task StopAsync(CancellationToken cancellationToken = default);
}
