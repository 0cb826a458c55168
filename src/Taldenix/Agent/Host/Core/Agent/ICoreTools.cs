/*
 * Declares the tools role's surface: list the tools that fit given context facts, then read an
 * invocation's primary input or invoke it.
 */
namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The surface the <c>core.tools</c> role provides.</summary>
public interface ICoreTools
{
    Task<CoreToolCatalog> ListToolsAsync(ToolContextFacts facts, CancellationToken cancellationToken = default);

    Task<PrimaryInputRead> ReadPrimaryInputAsync(ToolInvocation invocation, CancellationToken cancellationToken = default);

    Task<ToolExecutionResult> InvokeAsync(ToolInvocation invocation, CancellationToken cancellationToken = default);
}
