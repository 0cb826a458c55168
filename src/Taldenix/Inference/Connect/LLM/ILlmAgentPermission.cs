/*
 * Contract for asking a selector to decide an agent permission request, plus the four choices:
 * allow or reject, once or always.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAgentPermissionSelector
{
    Task<LlmAgentPermissionResult> RequestAsync(
        LlmAgentPermissionRequest request,
        CancellationToken cancellationToken = default);
}

public enum LlmAgentPermissionChoiceKind
{
    AllowOnce,
    AllowAlways,
    RejectOnce,
    RejectAlways
}
