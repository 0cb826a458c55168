namespace Taldenix.Search.Contracts;

/// <summary>The kind of result's opened item.</summary>
public enum SearchItemKind
{
    /// <summary>A registered file within its unimported source.</summary>
    File,

    /// <summary>A file addressed by an imported Git repository.</summary>
    GitFile,

    /// <summary>A message replay page imported from another namespace.</summary>
    Message,

    /// <summary>A saved memory.</summary>
    Memory,

    // Names the search service uses for the same kinds.
    LocalWorkspaceFile = File,
    VersionedRepositoryFile = GitFile,
    ConversationMessage = Message,
    MemoryRecord = Memory,
    UserMemory = Memory,
    Record = Memory,
}
