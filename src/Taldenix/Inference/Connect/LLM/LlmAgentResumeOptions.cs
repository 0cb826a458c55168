using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Runtime-only options supplied again when continuing a saved session.
/// Common envelope fields such as model id, portable context, tools, skills, and retention are restored from the
/// session; options supplied here override those durable values for the resumed run. Delegates and local native
/// runtime settings still come from this object or the connector's DI registrations.
/// </summary>
public sealed record LlmAgentResumeOptions
{
    /// <summary>
    /// Optional; when left null the model id restored from the saved session is used.
    /// </summary>
    public string ModelId { get; init; }

    public LlmAgentContext Context { get; init; }

    public LlmAgentExecutionOptions ExecutionOptions { get; init; }

    public LlmAgentToolHandling ToolHandling { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, which may not be distinguishable from an
    /// override that clears the list.
    /// </summary>
    public IReadOnlyList<string> SkillFolders { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> FallbackModelIds { get; init; } = Array.Empty<string>();

    public string Instructions { get; init; }

    /// <summary>
    /// Local runtime settings are not restored from the session and come from here or DI
    /// registrations.
    /// </summary>
    public LlmAgentNativeRuntimeOptions Runtime { get; init; }

    public IReadOnlyList<LlmAgentClientToolDefinition> Tools { get; init; } = Array.Empty<LlmAgentClientToolDefinition>();

    /// <summary>
    /// Excluded from JSON serialization; caller services must be supplied again on every resume.
    /// </summary>
    [JsonIgnore]
    public LlmAgentCallerServices CallerServices { get; init; }

    public IReadOnlyList<LlmHostedTool> HostedTools { get; init; } = Array.Empty<LlmHostedTool>();

    public int? MaxHostedTurns { get; init; }

    public LlmAgentToolHandler ToolHandler { get; init; }

    /// <summary>
    /// Set to the same 1 MiB default as new sessions, so leaving it unchanged still yields a value.
    /// </summary>
    public long ResourceOutputRetentionBytes { get; init; } = 1024 * 1024;

    public LlmAgentResumeOptions()
    {
    }
}
