using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.OAuthBroker.Client;

/// <summary>Creates plugin callback receivers; production implementations own their network sockets.</summary>
public interface ISignInCallbackFactory
{
    /// <summary>Creates one receiver for state, redeems it once, and disposes release its socket.</summary>
    /// <param name="state">The state that must appear in the reply before its query is returned.</param>
    /// <param name="cancellationToken">Stops waiting for the reply.</param>
    Task<ISignInCallback> CreateAsync(string state, CancellationToken cancellationToken = default);
}
