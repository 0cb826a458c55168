namespace Taldenix.Agent.Plugin;

/// <summary>
/// Where a surface sits relative to its target: on it, beside it, or inside at either end.
/// </summary>
public enum SurfacePresentation
{
    Anchored,
    Before,
    After,
    InsideStart,
    InsideEnd,
    /// <summary>Shown in the window the request came from rather than beside a target.</summary>
    CurrentWindow
}

/// <summary>
/// Bit values so several triggers combine, for example Hover | Focus gives 6.
/// </summary>
[Flags]
public enum SurfaceTrigger
{
    Always = 1,
    Hover = 2,
    Focus = 4,
    Click = 8,
    /// <summary>Opened on an explicit request.</summary>
    Explicit = 16,
    /// <summary>Opened when the attachment becomes active.</summary>
    Activation = 32,
    Connect = 64,
    Reconnect = 128,
    WorkflowOpen = 256
}
