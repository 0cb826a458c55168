namespace Taldenix.Inference.Connect.LLM;

/// <summary>Immutable inputs for starting or resuming an Agent Client Protocol endpoint.</summary>
public sealed record LlmAgentRuntimeLaunchInputs
{
    /// <summary>
    /// Defaults to empty so an unset list is never null.
    /// </summary>
    private readonly IReadOnlyList<LlmAgentEnvironmentVariable> environment = [];

    /// <summary>Gets explicit non-secret process settings in a deterministic insertion order.</summary>
    public IReadOnlyList<LlmAgentEnvironmentVariable> Environment { get => environment; init => environment = RuntimeAuthData.Environment(value); }

    /// <summary>Returns non-sensitive launch metadata only.</summary>
    public override string ToString() => "LlmAgentRuntimeLaunchInputs { <redacted> }";
}
