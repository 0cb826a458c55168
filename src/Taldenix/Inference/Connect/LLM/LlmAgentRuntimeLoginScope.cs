namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// One-way marker conferring permission to create a login-scoped runtime factory
/// on <see cref="LlmAgentRuntimeProfile"/> for an explicit login transaction.
/// </summary>
public sealed record LlmAgentRuntimeLoginScope
{
  /// <summary>
  /// One-way marker for the caller that currently owns the login configuration.
  /// </summary>
  public static LlmAgentRuntimeLoginScope Instance { get; } = new();

  /// <summary>
  /// Returns a stable non-secret label suitable for diagnostics and workspace fingerprints.
  /// </summary>
  public string Fingerprint => nameof(LlmAgentRuntimeLoginScope);
}
