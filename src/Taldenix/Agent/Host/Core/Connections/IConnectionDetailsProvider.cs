namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Reads the identity, authentication and usage detail of one recorded connection.</summary>
/// <remarks>
/// One provider holds every engine implementation and answers what the agent's connection
/// information sheet shows. The token-backed ones read the chips from
/// their credential stores and the account usage from their
/// <see cref="IAccountUsage"/> components, so the figures match what polish is offered and
/// what setup will reinstall; the connection is not disposed just to show these.
/// </remarks>
public interface IConnectionDetailsProvider
{
    /// <summary>
    /// Reads the details of one connection.
    /// </summary>
    /// <param name="connectionId">The recorded connection to read.</param>
    /// <param name="cancellationToken">Token that cancels the read.</param>
    /// <returns>The details shown by the connection information sheet.</returns>
    Task<ConnectionDetailsView> ReadAsync(string connectionId, CancellationToken cancellationToken = default);
}
