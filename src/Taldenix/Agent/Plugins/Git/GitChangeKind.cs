namespace Taldenix.Agent.Plugins.Git;

/// <summary>How a path relates to the commit: edited, added, not tracked, a rename, deleted, or left unmerged.</summary>
internal enum GitChangeKind { Modified, Added, Untracked, Renamed, Deleted, Conflicted }
