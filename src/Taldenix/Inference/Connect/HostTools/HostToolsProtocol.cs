/*
 * Holds the environment variable names, server and executable names, operation set, JSON settings
 * and message records shared by both sides of the host tools exchange.
 */
namespace Taldenix.Inference.Connect.HostTools;

using System.Text.Json;

/// <summary>
/// Stable provider-neutral contract between a harness MCP adapter and the host API.
/// </summary>
public static class HostToolsProtocol
{
    public const string SessionVariable = "TALDENIX_HOST_TOOLS_SESSION";
    public const string FolderVariable = "TALDENIX_HOST_TOOLS_FOLDER";
    public const string ServerName = "taldenix-host-tools";
    public const string McpExecutableName = "taldenix-host-tools-mcp";
    public const string Register = "register";
    public const string Unregister = "unregister";
    public const string List = "list";
    public const string Call = "call";

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "call" is a known operation but "Call"
    /// is not.
    /// </summary>
    public static IReadOnlySet<string> Operations { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        Register,
        Unregister,
        List,
        Call,
    };

    /// <summary>
    /// Web defaults serialize properties in camelCase and read them case-insensitively, so these
    /// records appear as "session", "toolsList" and "parameters".
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
}

public sealed record HostToolsRegistration(string Session, JsonElement ToolsList);

public sealed record HostToolsSession(string Session);

public sealed record HostToolsCall(string Session, JsonElement Parameters);
