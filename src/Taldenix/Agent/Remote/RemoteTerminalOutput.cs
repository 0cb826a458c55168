namespace Taldenix.Agent.Remote;

/// One output chunk from a shell.
public sealed record RemoteTerminalOutput(Guid ShellId, byte[] Data, bool Resync);
