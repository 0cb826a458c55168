namespace Taldenix.Search.Service.Storage;

/// <summary>One commit a filesystem member's mutable content was observed in.</summary>
public sealed class FileCommitRow
{
    public Guid FileId { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>
    /// A file is observed per branch and commit, so the same file may appear in many rows.
    /// </summary>
    public string CommitId { get; set; } = string.Empty;
}

/// <summary>
/// A working tree's association with one filesystem member.
/// </summary>
public sealed class WorktreeFileRow
{
    /// <summary>
    /// A pure link row; the pair of worktree and file identifies it.
    /// </summary>
    public Guid WorktreeId { get; set; }
    public Guid FileId { get; set; }
}

/// <summary>
/// One ordered attachment of a user chat message: the preview it shows and the file that
/// currently materializes it.
/// </summary>
public sealed class MessageAttachmentRow
{
    public Guid MessageId { get; set; }
    /// <summary>
    /// Gives the order of the message's attachments; together with MessageId it identifies the row.
    /// </summary>
    public int Position { get; set; }
    public Guid PreviewId { get; set; }
    public Guid FileId { get; set; }
}
