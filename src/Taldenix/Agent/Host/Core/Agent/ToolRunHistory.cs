/*
 * Bundles an optional session store, a conversation owner, a context id and an optional attachment
 * preview preparer into one immutable record.
 */
using System;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Agent.Host.Core.Agent
{
    internal sealed record ToolRunHistory(
        ISessionStore? Store,
        ConversationOwner Owner,
        Guid ContextId,
        AttachmentPreviewPreparer? Previews);
}
