namespace Taldenix.Agent.Sdk;

/// <summary>
/// Foreground identities observed around an activation/focus route.
/// </summary>
/// <param name="ActivationAttempted">Whether an activation API was invoked.</param>
/// <param name="BeforeProcessId">Foreground window process ID before route preparation, if any.</param>
/// <param name="PreparedProcessId">Prepared target process ID.</param>
/// <param name="AfterProcessId">Foreground window process ID after route preparation, if any.</param>
/// <param name="PointOwnerProcessId">Visible-window owner process ID at preparation time, not a post-click hit test.</param>
/// <param name="Message">Human-readable evidence summary.</param>
public sealed record DesktopForegroundObservation(
    bool ActivationAttempted,
    int? BeforeProcessId,
    int? PreparedProcessId,
    int? AfterProcessId,
    int? PointOwnerProcessId,
    string Message);
