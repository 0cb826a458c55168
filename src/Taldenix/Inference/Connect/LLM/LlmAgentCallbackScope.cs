using Taldenix.Inference.Connect.LLM.Internal;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Caller-constructed lineage passed once to an agent setup owner.
/// </summary>
/// <param name="ThreadId">Opaque model-thread identity; distinct threads must use distinct values.</param>
/// <param name="SessionId">Opaque host-chosen identity for the active agent session.</param>
/// <param name="TurnId">Opaque turn identity, or null when a session has not yet created a turn.</param>
/// <param name="WorkingDirectory">Optional open absolute child-process cwd.</param>
/// <param name="RuntimePolicy">
/// Exactly one exclusive, non-overlapping absolute root: only those resources may be supplied
/// where the provider can stipulate the isolation. Use no key for background execution,
/// Host for control-plane-only access, or Provider only at the execution granularity the provider can enforce.
/// An absent key is all root-scoped identities inside <see cref="WorkingDirectory"/> revalidated against Host policy.
/// </param>
[method: JsonConstructor]
public sealed partial record LlmAgentCallbackScope(
    [property: JsonRequired] string ThreadId,
    [property: JsonRequired] string SessionId,
    string? TurnId,
    string? WorkingDirectory,
    LlmAgentRuntimePolicy? RuntimePolicy)
{
}
