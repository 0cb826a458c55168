/*
 * Holds a session's settings, model choice and status for one host to hand to another, and checks
 * that this state is complete and at rest. Validate throws if any collection is null, a root path
 * is blank, an enum value is undefined, the revision is negative, the session is busy or a model
 * change is still applying. It then checks the chosen model's route, thinking level and service
 * tier.
 */
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;
/// <summary>Carries runtime session configuration across a host-composition handoff.</summary>
internal sealed record SessionConfigurationHandoff(
    string Title, string Workspace, IReadOnlyList<FileRoot> Roots, IReadOnlyList<DenyRule> Rules,
    IReadOnlyList<ModelChoice> Models, ModelChoice? Model, LlmReasoningLevel? ThinkingLevel,
    LlmServiceTier? ServiceTier, string Instructions, PermissionMode Mode, bool AllowRuntimeBackgroundWork,
    SessionStatus Status, string? ErrorMessage, long ModelRequestRevision,
    ConfigurationChangeState ModelChangeState, string? ModelChangeDiagnostic)
{
    internal void Validate()
    {
        // Every failed check throws the same exception, so the message does not say which
        // condition failed.
        if (Title is null || Workspace is null || Roots is null || Rules is null || Models is null
            || Roots.Any(root => root is null || string.IsNullOrWhiteSpace(root.Path))
            || Rules.Any(rule => rule is null) || Models.Any(model => model is null)
            || !Enum.IsDefined(Mode) || !Enum.IsDefined(Status) || !Enum.IsDefined(ModelChangeState)
            || ModelRequestRevision < 0 || Status == SessionStatus.Busy
            || ModelChangeState == ConfigurationChangeState.Applying
            || (Status == SessionStatus.Failed && string.IsNullOrWhiteSpace(Workspace)))
            throw new InvalidOperationException("Configuration handoff requires valid, settled runtime state.");
        // Thinking level and service tier are checked only when a model is chosen.
        if (Model is { } model)
            ModelSelectionRules.Validate(new(model.Route, ThinkingLevel) { ServiceTier = ServiceTier });
    }
}
