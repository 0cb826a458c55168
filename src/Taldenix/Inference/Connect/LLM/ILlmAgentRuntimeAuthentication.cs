/*
 * Contracts for agent runtime authentication: inspect the current state, sign in, and act on a
 * staged login state. Each staged-state call takes the LlmAgentStagedLoginState receipt. Commit
 * also takes the setup changes and an ISetupCommitTarget for them, while reconcile and abandon
 * return a staged-state snapshot. A separate factory creates the terminal used for runtime login,
 * and the disposition enum lists the staged-state outcomes.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAgentRuntimeAuthentication
{
    Task<LlmAgentRuntimeAuthenticationSnapshot> InspectAsync(
        CancellationToken cancellationToken = default);

    Task<LlmAgentRuntimeLoginResult> SignInAsync(
        LlmAgentRuntimeLoginOptions options,
        CancellationToken cancellationToken = default);

    Task<LlmAgentStagedStateCommitResult> CommitStagedStateAsync(
        LlmAgentStagedLoginState receipt,
        LlmSetupChanges changes,
        ISetupCommitTarget<LlmSetupChanges> target,
        CancellationToken cancellationToken = default);

    Task<LlmAgentStagedStateSnapshot> ReconcileStagedStateAsync(
        LlmAgentStagedLoginState receipt,
        CancellationToken cancellationToken = default);

    Task<LlmAgentStagedStateSnapshot> AbandonStagedStateAsync(
        LlmAgentStagedLoginState receipt,
        CancellationToken cancellationToken = default);
}

public interface ILlmAgentRuntimeLoginTerminalFactory
{
    Task<ILlmAgentTerminal> CreateAsync(
        LlmAgentRuntimeLoginTerminalRequest request,
        CancellationToken cancellationToken = default);
}

public enum LlmAgentStagedStateDisposition
{
    Unactivated,
    Activated,
    Uncertain,
    Abandoned
}
