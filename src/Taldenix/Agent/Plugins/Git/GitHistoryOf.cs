namespace Taldenix.Agent.Plugins.Git;

/// <summary>Whose history is shown: one file's or the branch's.</summary>
internal enum GitHistoryOf { File, Branch }
