namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// Attaches a terminal as the process's standard input and replaces the
/// process with a program.
/// </summary>
public interface ITerminalAttach
{
    /// <summary>Only a failure returns, nonzero.</summary>
    public int AttachAndExec(string tty, string program, IReadOnlyList<string> arguments);
}
