namespace Taldenix.Agent.Sdk;

/// <summary>Content-free timing observation for fresh window capture attempts.</summary>
/// <param name="WindowId">Synthetic window identifier only.</param>
/// <param name="Phase">Synthetic observation phase only, never a window title.</param>
/// <param name="Captured">Whether pixels were captured.</param>
/// <param name="Message">Human-readable evidence summary.</param>
public sealed record DesktopCaptureObservation(
    string WindowId,
    string Phase,
    bool Captured,
    string Message);
