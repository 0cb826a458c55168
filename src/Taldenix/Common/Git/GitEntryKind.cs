namespace Taldenix.Common.Git;

/// <summary>
/// Names the Git tree entry mode the operation layer will use when writing a tree.
/// </summary>
/// <remarks>
/// Git represents directories as nested trees rather than blob entries. Keeping that container
/// separate from committable file kinds prevents a writer from treating an observed directory as
/// an executable or symbolic-link blob.
/// </remarks>
public enum GitEntryKind
{
    /// <summary>A regular, non-executable file blob.</summary>
    RegularFile,

    /// <summary>An executable file blob.</summary>
    ExecutableFile,

    /// <summary>A symbolic-link blob whose content is the link target path.</summary>
    SymbolicLink,

    /// <summary>A gitlink, which names a commit in another repository.</summary>
    GitLink,
}
