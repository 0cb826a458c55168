namespace Taldenix.Agent.Remote;

/// Operator resize of a live shell.
public sealed record RemoteTerminalResize(Guid ShellId, int Cols, int Rows);
