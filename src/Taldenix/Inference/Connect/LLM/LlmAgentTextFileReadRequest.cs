using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Caller-scoped UTF-8 text file read request from an LLM agent. MCP resources
/// must be selected before read because some providers download binary content
/// during enumeration. This call has no side effects.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentTextFileReadRequest(
    [property: JsonRequired] LlmAgentCallbackScope Scope,
    [property: JsonRequired] string Path,
    uint? StartLine,
    uint? MaxLines) {
    private readonly uint? llmAgentTextFileReadRequestMaxLines = MaxLines;
    private readonly LlmAgentCallbackScope llmAgentTextFileReadRequestScope = CallerData.Required(Scope);
    /// <summary>
    /// CallerData.Path returns a nullable string. The Path getter therefore asserts non-null, and
    /// relies on this call for that.
    /// </summary>
    private readonly string? llmAgentTextFileReadRequestPath = CallerData.Path(Path);
    /// <summary>
    /// StartLine passes through CallerData.StartLine on both paths. MaxLines on the line above is
    /// stored unchecked, so null and zero reach the reader as given.
    /// </summary>
    private readonly uint? llmAgentTextFileReadRequestStartLine = CallerData.StartLine(StartLine);

    /// <inheritdoc cref="LlmAgentTextFileReadRequest"/>
    public uint? MaxLines {
        get => llmAgentTextFileReadRequestMaxLines;
        init => llmAgentTextFileReadRequestMaxLines = value;
    }

    /// <inheritdoc cref="LlmAgentTextFileReadRequest"/>
    [JsonRequired]
    public LlmAgentCallbackScope Scope {
        get => llmAgentTextFileReadRequestScope;
        // Scope is required on `with` and during deserialization, not just in the constructor.
        init => llmAgentTextFileReadRequestScope = CallerData.Required(value);
    }

    /// <inheritdoc cref="LlmAgentTextFileReadRequest"/>
    [JsonRequired]
    public string Path {
        // The null-forgiving operator leans on CallerData.Path having run on every assignment
        // path, through both the field initializer and init.
        get => llmAgentTextFileReadRequestPath!;
        init => llmAgentTextFileReadRequestPath = CallerData.Path(value);
    }

    /// <inheritdoc cref="LlmAgentTextFileReadRequest"/>
    public uint? StartLine {
        get => llmAgentTextFileReadRequestStartLine;
        init => llmAgentTextFileReadRequestStartLine = CallerData.StartLine(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentTextFileReadRequest { <redacted> }";
}
