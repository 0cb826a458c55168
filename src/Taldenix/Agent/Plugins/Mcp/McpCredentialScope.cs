namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The credential identity a protected operation was authored under.
/// </summary>
internal sealed record McpCredentialScope(string Identity, string? AccountId);
