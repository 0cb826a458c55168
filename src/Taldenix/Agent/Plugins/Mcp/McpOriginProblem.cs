namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// A configured origin the loader could not read, edit or remove, kept beside its file so the
/// administration page can show it even though none of it became a server.
/// </summary>
internal sealed record McpOriginProblem(string DisplayName, string FilePath, string Problem);
