using Avalonia;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// A display's working area in physical pixels, its scaling, and whether it is the primary display.
/// </summary>
public readonly record struct ScreenArea(PixelRect WorkingArea, double Scaling, bool IsPrimary);
