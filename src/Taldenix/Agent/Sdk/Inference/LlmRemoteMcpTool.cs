/*
 * Describes a hosted tool on a remote MCP server. JSON requires the URL and label, and the allowed
 * tools, authorization, headers and deferred loading are optional.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json.Serialization;

public sealed record LlmRemoteMcpTool([property: JsonRequired] string ServerUrl, [property: JsonRequired] string ServerLabel, string? ServerDescription = null, IReadOnlyList<string>? AllowedTools = null, IProviderAuthorization? Authorization = null, IReadOnlyDictionary<string, string>? Headers = null, bool DeferLoading = false) : LlmHostedTool
{
    public string? ServerDescription { get; init; } = ServerDescription;
    public IProviderAuthorization? Authorization { get; init; } = Authorization;
    public bool DeferLoading { get; init; } = DeferLoading;
    /// <summary>
    /// Returns fixed text, so the URL, headers and authorization never appear in logs or string
    /// output.
    /// </summary>
    public override string ToString() => "LlmRemoteMcpTool { <redacted> }";
}
