/*
 * Declares session contracts: an owner-keyed source of pending tool returns that are taken,
 * accepted and settled, scope-policy effects, and status values for the manager and provider
 * restoration.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

internal interface IToolReturnSource
{
    IReadOnlySet<string> HiddenQuestionFamilies { get; }

    /// <summary>
    /// Takes the returns scoped to one run and one turn.
    /// </summary>
    Task<IReadOnlyList<PendingToolReturn>> TakeAsync(
        ConversationOwner owner,
        Guid runId,
        string turnId,
        CancellationToken cancellationToken);

    Task AcceptAsync(
        ConversationOwner owner,
        string turnId,
        IReadOnlyList<PendingToolReturn> returns,
        CancellationToken cancellationToken);

    /// <summary>
    /// Settles by run rather than by turn, applying that run's outcome.
    /// </summary>
    Task SettleAsync(
        ConversationOwner owner,
        Guid runId,
        InputRunOutcome outcome,
        CancellationToken cancellationToken);
}

internal interface IScopePolicyEffects
{
    Task ResumeScopesAsync(IReadOnlySet<HostScopeTarget> scopes);

    Task PublishAsync();
}

internal enum SessionManagerStatus
{
    Initializing,
    Ready,
    Halting
}

internal enum SessionProviderRestoration
{
    None,
    HostHistory,

    NativeResume,

    OpeningContext
}
