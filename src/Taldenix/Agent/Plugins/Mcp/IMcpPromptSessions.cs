/*
 * Contract for preparing a prompt draft against an expected revision and enqueuing a prompt input
 * into a session.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal interface IMcpPromptSessions
{
    Task<DraftPreparationResult> PrepareDraftAsync(Guid sessionId, PreparedPrompt prompt, long expectedDraftRevision, CancellationToken cancellationToken);

    Task<Guid> EnqueuePromptAsync(Guid sessionId, PromptInput input, CancellationToken cancellationToken);
}
