namespace Taldenix.Agent.Common.UI.Terminal;

/// <summary>
/// The emulator's grid, in cells.
/// </summary>
public readonly record struct TerminalSize(int Columns, int Rows);
