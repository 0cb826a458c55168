namespace Taldenix.Common.Git;
/// <summary>Result from dropping a Git stash entry.</summary>
/// <param name="Dropped">True when the stash entry was dropped.</param>
public sealed record GitStashDropResult(bool Dropped);
