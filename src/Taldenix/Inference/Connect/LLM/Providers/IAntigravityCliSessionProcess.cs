namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Represents a single running CLI process with line-oriented stdin/stdout pipes.
/// </summary>
internal interface IAntigravityCliSessionProcess : IAsyncDisposable
{
    /// <summary>
    /// Write a line (or chunk) to the process stdin.
    /// </summary>
    ValueTask WriteAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Close the process stdin.
    /// </summary>
    void CloseInput();

    /// <summary>
    /// Read a single line from stdout.
    /// Returns null when stdout is closed (process exited).
    /// </summary>
    ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Wait for the process to exit. Returns exit code and full stderr.
    /// </summary>
    Task<(int ExitCode, string StandardError)> WaitForExitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Kill the process if it is still running.
    /// </summary>
    Task KillAsync();
}

/// <summary>
/// Factory for spawning long-lived CLI sessions.
/// </summary>
internal interface IAntigravityCliSessionProcessFactory
{
    /// <summary>
    /// The returned process is already running and belongs to the caller, who disposes it.
    /// ReadLineAsync returning null marks stdout closed, the normal end of a read loop; KillAsync
    /// only acts while the process still runs.
    /// </summary>
    IAntigravityCliSessionProcess Start(
        string executable,
        IReadOnlyList<string> arguments,
        string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment);
}
