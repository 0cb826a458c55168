/*
 * Wraps one published plugin tool for a single turn, exposing its definition and running the
 * handler held by the admitted lease while recording each outcome with elapsed milliseconds.
 * Process starts made by plugins go through a wrapper that checks the generation fence, asks the
 * operation policy, and borrows any started session against that plugin generation. The
 * per-invocation policy rewrites relative paths against the working directory and denies every
 * check once End has been called.
 */
using System.Diagnostics;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// Per-turn wrapper that uses the lease admitted before the model call; it never reloads executable code.
internal sealed class PluginInvocationTool(
    PublishedPluginTool tool,
    PluginBinding<IAgentToolHandler>.Lease lease,
    AgentToolExecutionContext execution) : IAgentTool
{
    public string Name => tool.Identity.ProviderName;
    public string Description => tool.Definition.Description;
    public JsonElement InputSchema => tool.Definition.InputSchema;
    public ToolEffect Effect => tool.Definition.Effect;
    public bool ReadOnlyCompatible => tool.Definition.ReadOnlyCompatible;

    public async ValueTask<PrimaryInput> PrimaryInputForAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
    {
        // Falls back to the raw JSON input when no primary input is declared, the pointer does not
        // yield a string, or an access path value is empty; for example, an AccessPath declaration
        // reading "" returns JsonInput with the whole input text.
        var declaration = tool.Definition.PrimaryInput;
        if (declaration is null || !PrimaryInputPointers.TryReadString(input, declaration.JsonPointer, out var value)
            || (declaration.Kind == PrimaryInputKind.AccessPath && value.Length == 0))
            return new PrimaryInput(PrimaryInputKind.JsonInput, input.GetRawText());
        if (declaration.Kind == PrimaryInputKind.AccessPath)
        {
            // Access paths are resolved through the tool context rather than returned as written.
            var resolved = await ToolPaths.ResolveAsync(context, value, cancellationToken).ConfigureAwait(false);
            return new PrimaryInput(PrimaryInputKind.AccessPath, resolved);
        }
        return new PrimaryInput(PrimaryInputKind.Text, value);
    }

    public async Task<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolContext context, CancellationToken cancellationToken)
    {
        // Elapsed times in every later record are measured from this timestamp.
        var started = Stopwatch.GetTimestamp();
        // Entry is recorded with zero elapsed time before the handler runs.
        tool.Record("Execute", "Entered", lease.InvocationId, execution.ProjectId, 0, error: null);
        try
        {
            var result = await lease.Handler.ExecuteAsync(input, execution, cancellationToken).ConfigureAwait(false);
            tool.Record("Execute", "Completed", lease.InvocationId, execution.ProjectId,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, error: null);
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || tool.IsFenced)
        {
            // Reached only when the caller's token was cancelled or the tool is fenced; other
            // cancellations fall through to the generic handler and are recorded as Failed.
            tool.Record("Execute", "Cancelled", lease.InvocationId, execution.ProjectId,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, error: null);
            // A new exception bound to the caller's token replaces the handler's one.
            throw new OperationCanceledException(cancellationToken);
        }
        catch (AgentToolExecutionException classified)
        {
            // Classified exceptions are recorded under their disposition name without the error
            // and rethrown unchanged.
            tool.Record("Execute", classified.Disposition.ToString(), lease.InvocationId, execution.ProjectId,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, error: null);
            throw;
        }
        catch (Exception ex)
        {
            tool.Record("Execute", "Failed", lease.InvocationId, execution.ProjectId,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, ex);
            // Any other exception is wrapped so the message names the plugin and tool ids.
            throw Failure(ex);
        }
    }

    private InvalidOperationException Failure(Exception error)
        => new($"Plugin tool '{tool.Identity.PluginId}/{tool.Identity.ToolId}' failed {ExceptionLogText.Cause(error)}");
}

internal sealed class PluginInvocationProcesses(IProcessAccess processes, PluginGenerationLifetime generation,
    IToolOperationPolicy policy) : IProcessAccess
{
    public ProcessCapabilities Capabilities => processes.Capabilities;
    /// <summary>
    /// Passes this wrapper rather than the inner access, so runs use the same checks as StartAsync.
    /// </summary>
    public Task<ProcessRunResult> RunAsync(ProcessRunRequest request, CancellationToken cancellationToken = default)
        => ProcessRuns.RunAsync(this, request, cancellationToken);

    public async Task<IProcessSession> StartAsync(ProcessStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The fence is checked after the owned operation exists; its token is then used for both
        // the policy check and the start.
        using var operation = new PluginOwnedOperation(generation, cancellationToken); generation.ThrowIfFenced();
        var decision = await policy.CheckAsync(
            new ProcessOperation(request.Executable, request.Arguments, request.WorkingDirectory),
            operation.Token).ConfigureAwait(false);
        if (!decision.Allowed) throw new ToolOperationDeniedException(decision);
        // The started session is borrowed against the generation rather than returned bare.
        return PluginGenerationProcessSession.Borrow(
            await processes.StartAsync(request, operation.Token).ConfigureAwait(false), generation);
    }
}

/// One tool invocation has one immutable policy snapshot. Relative paths are resolved against the
/// invocation's working directory, and once the call has ended every check is denied.
internal sealed class InvocationOperationPolicy(
    IReadOnlyList<DenyRule> rules, ExecutionPolicy policy, string workingDirectory, string dataStore)
    : IToolOperationPolicy
{
    internal static OperationDecision Ended { get; } = new(false, "denied", "The tool call has ended.");
    public Task<OperationDecision> CheckAsync(ToolOperationIntent intent,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(intent); cancellationToken.ThrowIfCancellationRequested();
        // Pairs with the volatile write in End; once ended, every check returns the shared Ended
        // denial.
        if (Volatile.Read(ref ended) != 0) return Task.FromResult(Ended);
        // Only non-empty relative path operations are rewritten, e.g. "src/a.cs" with working
        // directory "/w" becomes "/w/src/a.cs"; rooted paths and other intents pass unchanged.
        var normalized = intent is PathOperation { Path.Length: > 0 } path
            && !Path.IsPathRooted(path.Path) ? path with { Path = Path.Combine(workingDirectory, path.Path) }
            : intent;
        return Task.FromResult(PermissionEvaluator.Decide(normalized, rules, policy, dataStore));
    }
    internal void End() => Volatile.Write(ref ended, 1);
    /// <summary>
    /// Zero means active and one means ended; an int is used so Volatile can read and write it.
    /// </summary>
    private int ended;
}
