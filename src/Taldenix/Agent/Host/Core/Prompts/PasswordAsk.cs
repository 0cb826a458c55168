/*
 * Immutable record pairing a conversation owner with an asker, command and challenge string.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Prompts;

public sealed record PasswordAsk(ConversationOwner Conversation, string Asker, string Command, string Challenge);
