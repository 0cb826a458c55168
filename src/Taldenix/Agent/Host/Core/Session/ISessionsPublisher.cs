/*
 * Covers whole-state publication through PublishComplete, incremental navigation and conversation
 * updates, removal by session id, and serving and availability signals. Separate methods carry
 * change events for projects, sessions, selection, responses and workers.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>The sole authoritative writer of a plugin's public Sessions read model.</summary>
public interface ISessionsPublisher
{
    void PublishNavigation(SessionsNavigation navigation);
    void PublishConversation(ConversationSnapshot conversation);
    void RemoveConversation(Guid sessionId);
    void PublishComplete(
        SessionsNavigation navigation,
        IReadOnlyList<ConversationSnapshot> conversations);
    void PublishServing();
    void PublishAvailability(bool available);

    void ProjectChanged(ProjectChanged change);
    void SessionChanged(SessionChanged change);
    void SelectionChanged(SessionSelection selection);
    void ResponseReceived(PluginResponse response);
    void WorkerChanged(BackgroundWorkerEvent change);
}
