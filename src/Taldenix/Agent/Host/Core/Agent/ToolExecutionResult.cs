using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// The settled outcome of one model-requested tool execution.
/// </summary>
public sealed record ToolExecutionResult(
    AgentToolResult Result,
    ToolExecutionDisposition Disposition,
    bool Cancelled = false,
    string? ValidationDiagnostic = null)
{
    /// <summary>Synthetic outcome for a call whose execution never started because the run was cancelled first.</summary>
    internal static ToolExecutionResult NotStarted() => new(
        AgentToolResult.Error("Not executed: the run was cancelled before this tool started."),
        ToolExecutionDisposition.CompletedInvalid,
        Cancelled: true);

    /// <summary>Host notice for a yielded result.</summary>
    public string? Notice { get; init; }
}
