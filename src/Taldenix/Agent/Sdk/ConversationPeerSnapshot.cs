/*
 * Immutable record capturing a conversation's project, title, focus, optional session status, and
 * busy or held flags.
 */
using System;

namespace Taldenix.Agent.Sdk;

public sealed record ConversationPeerSnapshot(
    Guid Id,
    Guid ProjectId,
    string ProjectName,
    string Title,
    string Focus,
    bool Archived,
    SessionStatus? Status,
    bool Busy,
    bool UserHeld,
    bool QuestionHeld);
