namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// One layer of configured origins: the servers it contributed and the origins that had problems.
/// </summary>
internal sealed record McpServerLevel(
    IReadOnlyList<McpConfiguredServer> Servers,
    IReadOnlyList<McpOriginProblem> Problems);
