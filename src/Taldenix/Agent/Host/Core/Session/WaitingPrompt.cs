namespace Taldenix.Agent.Host.Core.Session;

/// The user message an agent stopped for, rebuilt from current composer data.
public sealed record WaitingPrompt(
    Guid PromptId,
    string Text,
    bool HasAttachments,
    IReadOnlyList<AttachmentPreviewDescriptor> Previews)
{
    /// <summary>
    /// Previews are compared by element, since the record's default would compare list references.
    /// </summary>
    public bool Equals(WaitingPrompt? other) =>
        other is not null &&
        PromptId == other.PromptId &&
        Text == other.Text &&
        HasAttachments == other.HasAttachments &&
        Previews.SequenceEqual(other.Previews);

    /// <summary>
    /// Uses only the preview count, which keeps equal lists hashing the same without hashing each
    /// element.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(PromptId, Text, HasAttachments, Previews.Count);
}
