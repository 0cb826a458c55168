/*
 * Exposes the attachment rules reader and snapshot path check to a plugin generation, and answers
 * grant checks by asking the session service whether a session holds an attachment grant for a
 * path.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginAttachmentRules : IAttachments
{
    private readonly ICoreSessions sessions;
    private readonly PluginGenerationLifetime generation;

    public PluginAttachmentRules(ICoreSessions sessions, PluginGenerationLifetime generation)
    {
        this.sessions = sessions;
        this.generation = generation;
    }

    public AttachmentRules Rules => AttachmentReader.Rules;
    public bool IsAttachmentSnapshot(string path) => UserAttachmentSnapshots.IsSnapshot(path);

    public async Task<bool> HasGrantAsync(Guid sessionId, string path,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace paths throw before any session lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The session query runs under this operation's token, built from the generation and the
        // caller's token; the operation is disposed when the method returns.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await sessions.HasAttachmentGrantAsync(
            sessionId, path, operation.Token).ConfigureAwait(false);
    }
}
