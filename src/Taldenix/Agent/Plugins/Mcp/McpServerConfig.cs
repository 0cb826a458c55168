/*
 * Carries one parsed server entry: the positional name, command, arguments, environment and
 * optional Error, plus init-only transport settings. Their defaults describe a stdio server with
 * auto auth and default timeouts, which ParseOrError's error configs keep.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
///     Represents one validated, profile-local MCP server request.
/// </summary>
internal sealed record McpServerConfig(string Name, string Command, IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment, string? Error = null)
{
    public string Type { get; init; } = "stdio";
    public Uri? Url { get; init; }
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
    public string AuthMode { get; init; } = "auto";
    public string? Profile { get; init; }
    public McpTimeouts Timeouts { get; init; } = new();
}
