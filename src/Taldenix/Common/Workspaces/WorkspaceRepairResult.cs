using System.Collections.Generic;

namespace Taldenix.Common.Workspaces;

/// <summary>
/// Result of repairing a workspace repository.
/// </summary>
public sealed record WorkspaceRepairResult(
    string Folder,
    IReadOnlyList<WorkspaceRecreatedWorktree> Recreated,
    IReadOnlyList<WorkspaceMovedItem> Moved,
    string RepairedFolder,
    IReadOnlyList<string> Reapplied,
    IReadOnlyList<WorkspaceStashConflict> Conflicts,
    IReadOnlyList<string> OtherWorktrees);
