namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Directory result for data-store methods.</summary>
public sealed record DirectoryResult(string Path);
