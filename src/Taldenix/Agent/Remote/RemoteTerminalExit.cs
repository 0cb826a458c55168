namespace Taldenix.Agent.Remote;

/// The shell ended.
public sealed record RemoteTerminalExit(Guid ShellId, int ExitCode);
