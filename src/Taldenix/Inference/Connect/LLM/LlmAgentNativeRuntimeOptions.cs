namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Native runtime settings owned by a single session.
/// </summary>
public sealed record LlmAgentNativeRuntimeOptions
{
    /// <summary>
    /// Required, so every session names the local directory its native runtime works in.
    /// </summary>
    public required string WorkingDirectory { get; init; }

    public bool Ephemeral { get; init; }

    /// <summary>
    /// Defaults to the host runtime policy when the caller sets none.
    /// </summary>
    public LlmAgentRuntimePolicy Policy { get; init; } = new LlmAgentHostRuntimePolicy();

    public LlmAgentNativeRuntimeOptions()
    {
    }
}
