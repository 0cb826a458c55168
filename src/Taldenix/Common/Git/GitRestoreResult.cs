namespace Taldenix.Common.Git;
/// <summary>Result from restoring paths from an existing commit.</summary>
/// <param name="CommitId">Commit chosen as the restore source.</param>
/// <param name="RestoredPaths">Paths restored from the source commit.</param>
/// <param name="MissingPaths">Requested paths not found in the source commit.</param>
public sealed record GitRestoreResult(string CommitId, IReadOnlyList<string> RestoredPaths, IReadOnlyList<string> MissingPaths);
