using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Flattened text representation of a tool result, computed from its stored payload.
/// </summary>
public static class ToolResultText
{
    /// <summary>The marker appended for any result with omitted content.</summary>
    public const string OmissionMarker = "\n[Binary content of this result is not retained.]";

    /// <summary>
    /// Joins only the text parts with newlines; non-text content is dropped, and a result without
    /// text yields an empty string.
    /// </summary>
    public static string Of(AgentToolResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return string.Join("\n", result.Content.OfType<ToolTextContent>().Select(content => content.Text));
    }

    /// <summary>
    /// Appends the omission marker once when the decoded payload reports any omissions, however
    /// many there are.
    /// </summary>
    public static string PlainText(string payload)
    {
        var (result, omissions) = ToolResultCodec.Decode(payload);
        return Of(result) + (omissions.Count == 0 ? string.Empty : OmissionMarker);
    }
}
