namespace Taldenix.Agent.Plugin;

/// <summary>
/// Opens a right panel at the host's request. Whether one already holds the room is for the host to say: the caller shows
/// nothing first, the host judges and reports <see cref="PanelOpenStatus"/>, and a panel heard about only later goes up where
/// the host's own policy puts it. Disposing the registration closes whatever it last opened.
/// </summary>
public interface IRightPanels
{
    /// <summary>
    /// Asks the host for a panel; the host, not the caller, decides whether it opens now, is
    /// staged, or is refused.
    /// </summary>
    Task<PanelOpenResult> OpenAsync( PanelInvocation request, CancellationToken cancellationToken = default );
}

/// <summary>
/// The host's judgement on an open request, reported back rather than decided by the caller.
/// </summary>
public enum PanelOpenStatus
{
    /// <summary>
    /// Accepted, but held until the host's policy lets it take the room.
    /// </summary>
    Staged,
    Opened,
    /// <summary>
    /// Nothing was opened because the host could not offer a panel for this request.
    /// </summary>
    Unavailable,
    Failed
}
