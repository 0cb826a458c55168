namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>The commands of the application menu.</summary>
internal enum AppCommand
{
    About,
    Settings,
    Quit,
    Undo,
    Redo,
    Cut,
    Copy,
    Paste,
    Delete,
    SelectAll,
}
