/*
 * Declares what a remote integration must provide. A factory takes the plugin context, a link, a
 * logger and three service interfaces, and builds a disposable handler. That handler then receives
 * each incoming message together with its sender. The services let the handler send transfers,
 * start sign-ins and open files by session and path.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

public interface IRemoteIntegration
{
    IRemoteParentHandler Create(
        PluginContext context,
        RemoteLink link,
        IRemoteLinkedFiles linkedFiles,
        IRemoteSignIns signIns,
        IRemoteTransfers transfers,
        ILogger logger);
}

public interface IRemoteParentHandler : IAsyncDisposable
{
    Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken);
}

public interface IRemoteTransfers
{
    Task SendAsync(string controller, RemoteMessage request, Guid transferId, Func<CancellationToken, Task<object?>> produce, CancellationToken cancellationToken);
}

public interface IRemoteSignIns
{
    Task StartAsync(string controller, RemoteMessage request, Func<IAuthorizationPresenter, CancellationToken, Task<RemoteSignInOutcome>> run, CancellationToken cancellationToken);
}

public interface IRemoteLinkedFiles
{
    Task<Stream> OpenAsync(Guid sessionId, string path, CancellationToken cancellationToken);
}
