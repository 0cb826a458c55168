namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// What a file attachment is, for how a prompt carries it.
/// </summary>
public enum AttachmentKind
{
    /// <summary>
    /// An image.
    /// </summary>
    Image,

    /// <summary>
    /// Any other file, including a binary format such as a PDF or an Office file.
    /// </summary>
    Document,
}

/// <summary>
/// A file the user has attached to a prompt.
/// </summary>
public sealed record Attachment(
    string Name,
    string Path,
    AttachmentKind Kind,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// Distinguishes two attachments of the same file, so the composer
    /// can drop exactly one of them.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}
