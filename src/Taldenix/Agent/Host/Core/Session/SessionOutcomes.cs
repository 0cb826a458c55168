namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// How a project lookup ended. The expected failures travel as statuses across the service
/// boundary; <see cref="Require"/> turns them back into the exceptions the resolver caught.
/// </summary>
public sealed record ProjectResolution(ProjectResolutionStatus Status, Guid? ProjectId, string? Message)
{
    /// <summary>The resolved project, or null when none applies; throws for every failed status.</summary>
    public Guid? Require() => Status switch
    {
        ProjectResolutionStatus.Resolved => ProjectId,
        ProjectResolutionStatus.Invalid => throw new ArgumentException(Message),
        ProjectResolutionStatus.Closed => throw new ObjectDisposedException(Message),
        _ => throw new KeyNotFoundException(Message),
    };
}

/// <summary>How selecting a session ended; anything but <see cref="SessionSelectionStatus.Selected"/> carries a message.</summary>
public sealed record SessionSelectionOutcome(SessionSelectionStatus Status, string? Message = null)
{
    public static SessionSelectionOutcome Selected { get; } = new(SessionSelectionStatus.Selected);
}

/// <summary>
/// Where one prompt attachment came from, by its position in the prompt: the file the user
/// selected, or the snapshot path that imported content is written to.
/// </summary>
public sealed record UserAttachmentSource(string? SelectedPath, string? SnapshotPath = null);
