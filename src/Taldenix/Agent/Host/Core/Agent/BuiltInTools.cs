/*
 * Finds a named tool in the registry for the invocation's mode and hands reads and runs to
 * ToolExecution. An unknown name becomes a failed result rather than an exception. Listing builds
 * the catalog from the given context facts.
 */
namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Executes tools compiled into CoreHost from an immutable registry.</summary>
public sealed class BuiltInTools : ICoreTools
{
    private readonly ToolRegistry registry;
    public BuiltInTools(ToolRegistry registry)
        => this.registry = registry;

    public Task<CoreToolCatalog> ListToolsAsync(ToolContextFacts facts, CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // The catalog is built synchronously, so cancellation is checked once, before it is built.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(registry.Catalog(facts));
    }

    public Task<PrimaryInputRead> ReadPrimaryInputAsync(ToolInvocation invocation,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Lookup is keyed by both name and mode, so a tool that exists only in another mode counts
        // as missing here.
        var tool=registry.Find(invocation.Name,invocation.Context.Mode);
        // On a miss, no input is read: the result carries null and the unavailable message.
        return tool==null
            ? Task.FromResult(new PrimaryInputRead(null,Unavailable(invocation.Name)))
            : ToolExecution.ReadPrimaryInputAsync(tool,invocation.Arguments,invocation.Context,cancellationToken);
    }

    public Task<ToolExecutionResult> InvokeAsync(ToolInvocation invocation,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        var tool=registry.Find(invocation.Name,invocation.Context.Mode);
        // On a miss, the result is an error result with a Failure disposition, produced without
        // calling ToolExecution.
        return tool==null
            ? Task.FromResult(new ToolExecutionResult(Taldenix.Agent.Sdk.AgentToolResult.Error(Unavailable(invocation.Name)),
                Taldenix.Agent.Sdk.ToolExecutionDisposition.Failure,false,null))
            : ToolExecution.ExecuteAsync(
                tool,invocation.Arguments,invocation.Context,cancellationToken);
    }

    private static string Unavailable(string name)
        => $"There is no tool named {name} available in this mode.";
}
