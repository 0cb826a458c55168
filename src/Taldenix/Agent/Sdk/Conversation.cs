using System;

namespace Taldenix.Agent.Sdk;

/// <summary>Invocation context attached to conversation transport commands.</summary>
public sealed record ConversationCommandSource(
    ConversationOwner Owner,
    Guid RunId,
    string InvocationId);

/// <summary>Request body for sending a conversation message.</summary>
public sealed record ConversationMessageRequest(
    ConversationOwner Recipient,
    ConversationMessageKind Kind,
    string Text,
    Guid? ReplyTo = null,
    bool WaitForReply = false);

/// <summary>Delivery-time conversation message facts produced by the transport.</summary>
public sealed record ConversationMessageSnapshot(
    Guid Id,
    ConversationCommandSource Source,
    string CreatorPluginId,
    ConversationOwner Recipient,
    ConversationMessageKind Kind,
    string Text,
    DateTimeOffset Created,
    long Revision,
    Guid InputId,
    Guid? ReplyTo,
    bool WaitForReply,
    DateTimeOffset? Deadline,
    ConversationQuestionState? QuestionState,
    Guid? OutcomeInputId);

/// <summary>Result of one conversation transport command.</summary>
public sealed record ConversationMessageResult(
    ConversationCommandStatus Status,
    ConversationMessageSnapshot? Message = null,
    string? Diagnostic = null);
