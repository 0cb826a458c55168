/*
 * Registers a clear participant under a feature id, returning an IPluginRegistration handle.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public interface IConversationClears
{
    ValueTask<IPluginRegistration> RegisterAsync(
        string featureId,
        IConversationClearParticipant participant,
        CancellationToken cancellationToken = default);
}
