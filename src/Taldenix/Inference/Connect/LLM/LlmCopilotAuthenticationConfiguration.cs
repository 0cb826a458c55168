/*
 * Chooses how a Copilot runtime authenticates: a runtime account or an explicit GitHub token, and
 * whether interactive agent login is allowed.
 */
namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmCopilotAuthenticationConfiguration(
  LlmCopilotRuntimeAccount? Account = null,
  LlmCopilotExplicitGitHubToken? ExplicitGitHubToken = null,
  bool AllowInteractiveAgentLogin = false
)
{
  public static LlmCopilotAuthenticationConfiguration Project(
    LlmAccountOwnerBinding owner,
    bool allowInteractiveAgentLogin = false
  )
  {
    // Binds the owner to a project-owned Copilot profile and sets no token.
    return new(
      new LlmCopilotRuntimeAccount(
        owner,
        LlmCopilotRuntimeAccountSource.ProjectOwnedCopilotProfile
      ),
      AllowInteractiveAgentLogin: allowInteractiveAgentLogin
    );
  }

  public static LlmCopilotAuthenticationConfiguration ExplicitToken(
    LlmAccountOwnerBinding owner,
    string gitHubToken
  )
  {
    // Leaves the account null and interactive agent login off.
    return new(
      ExplicitGitHubToken: new LlmCopilotExplicitGitHubToken(owner, gitHubToken)
    );
  }
}
