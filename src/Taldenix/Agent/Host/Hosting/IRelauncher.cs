namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// How the replacement process is handed back: by opening the target, or by
/// executing it.
/// </summary>
public enum RelaunchKind
{
    /// <summary>
    /// Open hands the target to the platform to open; Exec runs it as a program with the arguments.
    /// </summary>
    Open,
    Exec,
}

/// <summary>
/// Waiting for one process and then starting a program.
/// </summary>
public interface IRelauncher
{
    /// <summary>
    /// Blocks until `pid` exits, then attempts the launch and returns the
    /// resulting exit status.
    /// </summary>
    public int WaitThenLaunch(int pid, RelaunchKind kind, string target, IReadOnlyList<string> arguments);
}
