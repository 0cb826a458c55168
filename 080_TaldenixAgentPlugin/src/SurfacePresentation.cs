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
    InsideEnd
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
    Click = 8
}
