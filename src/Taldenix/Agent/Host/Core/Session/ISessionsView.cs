/*
 * Exposes availability, navigation, the selected conversation and lookup by session id, using the
 * navigation and snapshot types the publisher writes. It has separate notifiers for the two kinds
 * of change.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Latest immutable Sessions views; subscribers never initiate mutation.</summary>
public interface ISessionsView
{
    bool IsAvailable { get; }
    SessionsNavigation Navigation { get; }
    ConversationSnapshot? Selected { get; }

    ConversationSnapshot? Conversation(Guid sessionId);
    IChangeNotifier NavigationChanges { get; }
    IChangeNotifier ConversationChanges { get; }
}
