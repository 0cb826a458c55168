namespace Taldenix.Agent.Host.Core.Session;

using Taldenix.Agent.Sdk;

/// <summary>Presentation snapshot of one conversation's queue.</summary>
public sealed record StoredPromptQueueSnapshot(
    bool Paused,
    long Revision,
    IReadOnlyList<StoredQueuedPrompt> Items,
    bool QuestionHeld = false)
{
    /// <summary>First item eligible to claim.</summary>
    public StoredQueuedPrompt? NextEligible =>
        Items.FirstOrDefault(item => item.Input.Origin.Kind switch
        {
            InputOriginKind.HumanDismissal or InputOriginKind.WorkStop => false,
            InputOriginKind.Communication => true,
            InputOriginKind.User or InputOriginKind.ToolReturn => !Paused,
            _ => !Paused && !QuestionHeld,
        });
}
