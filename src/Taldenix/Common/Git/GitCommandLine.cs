using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Common.Git;

/// <summary>
/// Describes one Git invocation requested by the command-line application.
/// </summary>
/// <param name="WorkingDirectory">Absolute repository or worktree where Git runs.</param>
/// <param name="Arguments">Ordered Git arguments excluding the executable itself.</param>
/// <param name="Timeout">Maximum elapsed time before the Git process tree is terminated.</param>
/// <param name="OutputLimit">Maximum retained bytes for each captured output stream.</param>
public sealed record GitCommandLineRequest(
    string WorkingDirectory,
    IReadOnlyList<string> Arguments,
    TimeSpan Timeout,
    int OutputLimit);

/// <summary>
/// Preserves Git's exact exit status, captured bytes and timeout signal.
/// </summary>
/// <param name="Exit">Complete process exit or signal information.</param>
/// <param name="Output">Retained standard-output bytes; this property is not rewritten.</param>
/// <param name="Errors">Retained standard-error bytes; this property is not rewritten.</param>
/// <param name="TimedOut">Whether the timeout policy requested process termination.</param>
/// <param name="OutputBytes">Total standard-output bytes observed before truncation.</param>
public sealed record GitCommandLineResult(
    GitExit Exit,
    byte[] Output,
    byte[] Errors,
    bool TimedOut,
    long OutputBytes);

/// <summary>
/// Runs one user-selected Git subcommand.
/// </summary>
public static class GitCommandLine
{
    /// <summary>
    /// Starts Git and returns captured process output and exit information.
    /// </summary>
    /// <param name="processes">Process kernel that owns child-process lifetimes.</param>
    /// <param name="request">Validated command working directory, arguments and policies.</param>
    /// <param name="cancellationToken">Cancellation token passed to the process kernel.</param>
    /// <returns>Captured output, status and timeout information.</returns>
    /// <exception cref="ArgumentNullException">A required value is null.</exception>
    /// <exception cref="ArgumentException">The working directory or arguments are invalid.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A policy value is invalid.</exception>
    public static async Task<GitCommandLineResult> RunAsync(
        IGitProcessLauncher processes,
        GitCommandLineRequest request,
        CancellationToken cancellationToken = default)
    {
        // Every check runs before any process starts, so invalid input throws without launching
        // Git.
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.WorkingDirectory);
        // Relative paths are refused so the directory never depends on the current directory of
        // the host process.
        if (!Path.IsPathFullyQualified(request.WorkingDirectory)) {
            throw new ArgumentException(
                "The working directory must be absolute.",
                nameof(request));
        }

        ArgumentNullException.ThrowIfNull(request.Arguments);
        // An empty list would start Git with no subcommand; at least one argument, for example
        // "status", is required.
        if (request.Arguments.Count == 0) {
            throw new ArgumentException(
                "At least one Git argument is required.",
                nameof(request));
        }

        // Zero counts as invalid; a timeout must be strictly positive, for example 30 seconds.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            request.Timeout,
            TimeSpan.Zero);
        // Zero is accepted as an output limit; only negative values are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(request.OutputLimit);

        // Uses the Configured read policy no matter what policy a GitClient was built with,
        // because this method makes its own runner.
        GitCommands commands = new(processes, GitReadPolicy.Configured);
        GitRunResult result = await commands
            .RunCommandLineAsync(
                request.WorkingDirectory,
                request.Arguments,
                request.Timeout,
                request.OutputLimit,
                cancellationToken)
            .ConfigureAwait(false);
        // Values are copied over field by field, so the output byte count keeps the total observed
        // even when the retained arrays were cut at the limit.
        return new GitCommandLineResult(
            result.Exit,
            result.Output,
            result.Errors,
            result.TimedOut,
            result.OutputBytes);
    }
}
