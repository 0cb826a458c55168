/*
 * A feature registers an IConversationContinuationHandler under a feature id and gets back an
 * IPluginRegistration, and that handler turns a ConversationIdle into a ContinuationReply.
 * RequestAsync asks for a continuation for an owner under one of three stop policies and reports
 * one of four outcomes, while ReadActivityAsync reads that owner's activity.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public enum ContinuationRequestOutcome
{
    Accepted,
    CommandsSuspended,
    OwnerUnavailable,
    OwnerStopped,
}

public enum ContinuationStopPolicy
{
    Preserve,
    Release,
    RequireNotStopped,
}

public interface IConversationContinuationHandler
{
    ValueTask<ContinuationReply> ContinueAsync(
        ConversationIdle idle,
        CancellationToken cancellationToken);
}

public interface IConversationContinuations
{
    ValueTask<IPluginRegistration> RegisterAsync(
        string featureId,
        IConversationContinuationHandler handler,
        CancellationToken cancellationToken = default);
    Task<ContinuationRequestOutcome> RequestAsync(
        ConversationOwner owner,
        ContinuationStopPolicy stopPolicy,
        CancellationToken cancellationToken = default);
    Task<ConversationActivity> ReadActivityAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default);
}
