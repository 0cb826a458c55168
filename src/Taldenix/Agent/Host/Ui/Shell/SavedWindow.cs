namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// The persisted shape of a window: its position, its size, and whether it was maximized.
/// </summary>
public sealed record SavedWindow(int X, int Y, double Width, double Height, bool Maximized);
