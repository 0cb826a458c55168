namespace Taldenix.Common.Workspaces;

/// <summary>
/// Represents the health status of a workspace repository folder.
/// </summary>
public enum WorkspaceRepositoryState
{
    /// <summary>
    /// The folder contains a valid Git repository.
    /// </summary>
    Healthy,
    
    /// <summary>
    /// The folder does not exist on the filesystem.
    /// </summary>
    Missing,
    
    /// <summary>
    /// The folder exists but does not contain a valid Git repository.
    /// </summary>
    Broken
}
