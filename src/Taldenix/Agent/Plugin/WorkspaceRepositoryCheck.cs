namespace Taldenix.Agent.Plugin;

/// <summary>One workspace entry whose repository or base has a problem.</summary>
public sealed record WorkspaceRepositoryCheck(string Entry, string Repository, string Base, string Problem);
