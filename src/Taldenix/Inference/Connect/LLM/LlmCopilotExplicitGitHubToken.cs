/*
 * Binds a GitHub token to the account owner it belongs to.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmCopilotExplicitGitHubToken(
  LlmAccountOwnerBinding Owner,
  string GitHubToken
)
{
  /// <summary>
  /// Prints only the owner, so the token stays out of the string.
  /// </summary>
  public override string ToString() => $"{nameof(LlmCopilotExplicitGitHubToken)} {{ {nameof(this.Owner)} = {this.Owner} }}";
}
