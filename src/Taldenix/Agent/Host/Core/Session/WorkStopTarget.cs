/*
 * Identifies a run to stop by its owner and id, plus text.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record WorkStopTarget(ConversationOwner Owner, Guid RunId, string Text);
