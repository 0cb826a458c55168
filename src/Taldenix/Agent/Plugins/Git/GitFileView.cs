namespace Taldenix.Agent.Plugins.Git;

/// <summary>Which change a document shows: the working file against the commit, only the unstaged
/// edits, or only the staged ones.</summary>
internal enum GitFileView { WorkingAgainstHead, Unstaged, Staged }
