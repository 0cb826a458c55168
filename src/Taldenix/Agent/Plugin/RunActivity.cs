namespace Taldenix.Agent.Plugin;

/// <summary>Records run tool activity.</summary>
/// <param name="ToolCalls">Actual number of tool calls in this observation interval.</param>
/// <param name="FailedToolCalls">Actual number that returned unsuccessful ToolResult.IsSuccess.</param>
public sealed record RunActivity(int ToolCalls, int FailedToolCalls);
