namespace Taldenix.Common.Git;
/// <summary>Detailed state for an in-progress Git sequence operation.</summary>
/// <param name="Kind">Operation kind.</param>
/// <param name="ConflictedPaths">Paths currently known to conflict.</param>
public sealed record GitOperationState(string Kind, IReadOnlyList<string> ConflictedPaths);
