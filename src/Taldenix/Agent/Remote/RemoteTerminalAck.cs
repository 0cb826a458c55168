namespace Taldenix.Agent.Remote;

/// Receiver progress on a shell's output.
public sealed record RemoteTerminalAck(Guid ShellId, long Received);
