namespace Taldenix.Agent.Plugins.Git;

/// <summary>The three whole-Git screens.</summary>
internal enum GitView { Changes, Branches, History }
