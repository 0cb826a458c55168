/*
 * Forwards each ICoreTools call to the service behind a core service handle. Each public method
 * wraps the matching service call's Task in a ValueTask and hands it to CallAsync. CallAsync
 * passes that delegate, the handle, the change notifier, the time provider and the caller's token
 * to CoreServiceWait.InvokeAsync.
 */
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Client of the core tools that routes each call through the core service handle.</summary>
public sealed class CoreToolsClient(CoreServiceHandle<ICoreTools> tools, IChangeNotifier publication, TimeProvider time) : ICoreTools
{
    public Task<CoreToolCatalog> ListToolsAsync(ToolContextFacts facts, CancellationToken cancellationToken = default)
        => CallAsync((service, token) => new ValueTask<CoreToolCatalog>(service.ListToolsAsync(facts, token)), cancellationToken);
    public Task<PrimaryInputRead> ReadPrimaryInputAsync(ToolInvocation invocation, CancellationToken cancellationToken = default)
        => CallAsync((service, token) => new ValueTask<PrimaryInputRead>(service.ReadPrimaryInputAsync(invocation, token)), cancellationToken);
    public Task<ToolExecutionResult> InvokeAsync(ToolInvocation invocation, CancellationToken cancellationToken = default)
        => CallAsync((service, token) => new ValueTask<ToolExecutionResult>(service.InvokeAsync(invocation, token)), cancellationToken);

    /// <summary>
    /// The delegate's service and token arguments are supplied by CoreServiceWait.InvokeAsync when
    /// it runs the call.
    /// </summary>
    private Task<TResult> CallAsync<TResult>(Func<ICoreTools, CancellationToken, ValueTask<TResult>> call, CancellationToken cancellationToken)
        => CoreServiceWait.InvokeAsync(tools, publication, time, call, cancellationToken);
}
