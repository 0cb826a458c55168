namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>What a completion request refers to: a prompt by its name or a resource template by its
/// URI template.</summary>
internal sealed record McpCompletionReference(string Type, string Value)
{
    /// <summary>
    /// These strings are the wire values of a completion reference's "type", so they must match
    /// exactly.
    /// </summary>
    internal const string PromptType = "ref/prompt";
    internal const string ResourceType = "ref/resource";

    internal static McpCompletionReference Prompt(string name) => new(PromptType, name);

    internal static McpCompletionReference Resource(string uriTemplate) => new(ResourceType, uriTemplate);
}
