/*
 * Exposes attachment rules, a snapshot-path test and an async per-session grant check for a path.
 */
namespace Taldenix.Agent.Plugin;

public interface IAttachments
{
    AttachmentRules Rules { get; }
    bool IsAttachmentSnapshot(string path);
    Task<bool> HasGrantAsync(
        Guid sessionId, string path, CancellationToken cancellationToken = default);
}
