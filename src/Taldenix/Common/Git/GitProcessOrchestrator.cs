namespace Taldenix.Common.Git;

/// <summary>
/// Names the process evidence category a Git operation records.
/// </summary>
public enum GitProcessKind
{
    /// <summary>A read-only Git process.</summary>
    Read,

    /// <summary>A Git change process.</summary>
    Change,
}

/// <summary>
/// Launches Git as a child process and owns its standard streams.
/// </summary>
public interface IGitProcessLauncher
{
    /// <summary>
    /// Starts one Git request with invocation-local execution input. Stdin, stdout, and stderr
    /// remain open so credential work, progress, and errors are not conflated.
    /// </summary>
    /// <param name="start">The fully prepared request.</param>
    /// <param name="cancellationToken">The token that cancels startup.</param>
    /// <returns>The running child process.</returns>
    Task<IGitProcess> StartAsync(GitProcessStart start, CancellationToken cancellationToken);
}

/// <summary>
/// One running Git child process and its standard streams.
/// </summary>
/// <remarks>
/// The stderr stream is a distinct stream for streaming credential helpers, such as
/// Git Credential Manager. It is not a generic progress channel, so callers must not merge
/// stderr into stdout paths or copy it into results or logs without redaction.
/// </remarks>
public interface IGitProcess : IAsyncDisposable
{
    /// <summary>
    /// Gets stdin for the child process.
    /// </summary>
    Stream StandardInput { get; }

    /// <summary>
    /// Gets stdout for the child process.
    /// </summary>
    Stream StandardOutput { get; }

    /// <summary>
    /// Gets stderr for the child process. Credential-progress traffic can appear here, so it is
    /// kept apart from generic progress text.
    /// </summary>
    Stream StandardError { get; }

    /// <summary>
    /// Waits for process exit and reports the exit result.
    /// </summary>
    /// <param name="cancellationToken">The token that cancels the wait.</param>
    /// <returns>A task with the process exit result.</returns>
    Task<GitExit> WaitForExitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Requests interruption of the child process.
    /// </summary>
    /// <param name="cancellationToken">The token that cancels the request.</param>
    /// <returns>A task that completes after interruption is requested.</returns>
    Task RequestStopAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Ends the child process without waiting for normal exit.
    /// </summary>
    /// <param name="cancellationToken">The token that cancels the request.</param>
    /// <returns>A task that completes after process termination is requested.</returns>
    Task ForceStopAsync(CancellationToken cancellationToken);
}
