namespace Taldenix.Agent.Extensions.Protocol;

using Taldenix.Agent.Sdk;

/// <summary>Project-session start parameters.</summary>
public sealed record ProjectSessionStartParams(ConversationCommandSource Source, string Task);

/// <summary>Project-session cancellation parameters.</summary>
public sealed record ProjectSessionParams(ConversationCommandSource Source, Guid SessionId);

/// <summary>Project-session steer parameters.</summary>
public sealed record ProjectSessionSteerParams(
    ConversationCommandSource Source,
    Guid SessionId,
    string Text);

/// <summary>Project-session retitle parameters.</summary>
public sealed record ProjectSessionRenameParams(
    ConversationCommandSource Source,
    Guid SessionId,
    string Title);
