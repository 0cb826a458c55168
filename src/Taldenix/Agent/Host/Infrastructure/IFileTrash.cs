namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Moves removable extracted plugin bytes to the operating-system trash or recycle bin.</summary>
/// <remarks>The operation is non-destructive; the contents remain available for manual recovery.</remarks>
public interface IFileTrash
{
    /// <summary>Moves the specified file or directory to the trash.</summary>
    Task MoveToTrashAsync(string path, CancellationToken cancellationToken);
}
