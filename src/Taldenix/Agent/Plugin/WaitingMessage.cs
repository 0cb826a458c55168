/*
 * Immutable record for a waiting message, tied to a prompt id and carrying text and an attachment
 * count.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public sealed record WaitingMessage(
    Guid PromptId,
    string Text,
    int AttachmentCount)
{
    /// <summary>
    /// Empty unless set in an object initializer.
    /// </summary>
    public IReadOnlyList<string> AttachmentNames { get; init; } = [];

    public IReadOnlyList<PreviewMetadata> Previews { get; init; } = [];
}
