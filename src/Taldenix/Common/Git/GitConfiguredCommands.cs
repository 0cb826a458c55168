/*
 * Runs fetch, pull, push and a graphical merge-tool launch against a repository's worktree root,
 * each under a lock on the repository's common Git directory. Every public operation first goes
 * through EnterAsync, which locates the repository, requires the given path to be the worktree
 * root, checks write permission, and takes the lock. The caller holds that lock until its command
 * finishes. RunAsync runs the git command and turns exceptions, exit codes and recognised output
 * text into a GitCommandResult with a state, a failure kind and a message. ResolveAsync also
 * checks the path policy, confirms the file is conflicted and confirms a merge tool is configured
 * before launching anything.
 */
using System.Globalization;
using System.Text;

namespace Taldenix.Common.Git;

/// <summary>The remaining mutating client operations.</summary>
internal sealed class GitConfiguredCommands(
    GitCommands git,
    GitRepositoryReader reader,
    GitRepositoryLocks locks,
    IGitPathPolicy paths
) {
    /// <summary>
    /// Reported when the outcome cannot be known: the run ended with an IO error or cancellation,
    /// or no exit code came back. The command may already have changed the repository.
    /// </summary>
    private const string UnknownDiagnostic =
        "Git did not confirm the outcome. Refresh to inspect the repository before trying again.";

    /// <summary>
    /// Shared by the configuration precheck in ResolveAsync and by the output match in RunAsync, so
    /// both paths report the same text.
    /// </summary>
    private const string ToolDiagnostic =
        "Git's configured merge tool is unavailable. Check merge.guitool or merge.tool.";
    private readonly GitCommands git = git;
    private readonly GitRepositoryReader reader = reader;
    private readonly GitRepositoryLocks locks = locks;
    private readonly IGitPathPolicy paths = paths;

    /// <summary>Fetches current remote-tracking data without writing the worktree.</summary>
    internal async Task<GitCommandResult> FetchAsync(string repository, CancellationToken cancellationToken) {
        // The using block disposes the lock scope only after RunAsync completes. Until then, no
        // other locked operation on the same common directory can run.
        var (layout, scope) = await EnterAsync(repository, cancellationToken).ConfigureAwait(false);
        using (scope) {
            return await RunAsync(layout.WorktreePath, ["fetch"], "fetch", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Integrates upstream changes with Git's normal pull behavior.</summary>
    internal async Task<GitCommandResult> PullAsync(string repository, CancellationToken cancellationToken) {
        var (layout, scope) = await EnterAsync(repository, cancellationToken).ConfigureAwait(false);
        using (scope) {
            // --no-edit accepts Git's default merge message, so a merging pull does not wait on an
            // editor.
            return await RunAsync(layout.WorktreePath, ["pull", "--no-edit"], "pull", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Sends commits while treating a non-fast-forward refusal as a distinct result.</summary>
    internal async Task<GitCommandResult> PushAsync(string repository, CancellationToken cancellationToken) {
        var (layout, scope) = await EnterAsync(repository, cancellationToken).ConfigureAwait(false);
        using (scope) {
            // --porcelain makes push print per-ref status lines. RunAsync scans these for a
            // leading '!' to detect rejected refs.
            return await RunAsync(layout.WorktreePath, ["push", "--porcelain"], "push", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Launches Git's configured external tool for one conflicted file.</summary>
    internal async Task<GitCommandResult> ResolveAsync(
        GitFileActionRequest request,
        CancellationToken cancellationToken
    ) {
        ArgumentNullException.ThrowIfNull(request);
        // The path is checked before entering the lock, so a malformed request never waits for or
        // holds it.
        if (request.Path is null || !GitPaths.IsRelativePath(request.Path)) {
            throw new ArgumentException(
                "Resolve needs a literal repository-relative path.",
                nameof(request)
            );
        }

        var (layout, scope) = await EnterAsync(request.Repository, cancellationToken)
            .ConfigureAwait(false);
        using (scope) {
            var worktree = layout.WorktreePath;
            if (!await GitRepositoryReader.PermitsAsync(
                    paths,
                    GitPaths.Combine(worktree, request.Path),
                    cancellationToken
                ).ConfigureAwait(false
            )) {
                throw new UnauthorizedAccessException("The path policy refuses reading the path.");
            }

            // A null state is raised as an IOException rather than returned as a result.
            var state = await reader.ReadWorkingStateAsync(worktree, cancellationToken)
                .ConfigureAwait(false) ?? throw new IOException("The worktree changed while waiting for its operation gate.");
            // The match is ordinal, so the path must equal an entry in the conflicted list
            // exactly, including case. A file that is not conflicted fails here without running
            // git.
            if (!state.ConflictedPaths.Contains(request.Path, StringComparer.Ordinal)) {
                return new GitCommandResult(
                    GitCommandState.Failed,
                    GitFailure.MergeToolUnavailable,
                    "The file has no conflict to resolve."
                );
            }
            // Either key being set is enough. merge.tool is queried only when merge.guitool is
            // unset.
            if (
                !await IsSetAsync(worktree, "merge.guitool", cancellationToken).ConfigureAwait(false)
                && !await IsSetAsync(worktree, "merge.tool", cancellationToken).ConfigureAwait(false)
            ) {
                return new GitCommandResult(
                    GitCommandState.Failed,
                    GitFailure.MergeToolUnavailable,
                    ToolDiagnostic
                );
            }
            // --literal-pathspecs keeps wildcard characters in the file name from matching other
            // files. "--" stops a path that starts with '-' from being read as an option.
            // --no-prompt skips the per-file confirmation.
            return await RunAsync(
                worktree,
                ["--literal-pathspecs", "mergetool", "--gui", "--no-prompt", "--", request.Path],
                "resolve the conflict",
                cancellationToken
            ).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The returned scope is the lock, and the caller must dispose it. The steps run in order:
    /// locate, root check, write check, lock. Any refusal therefore throws before a lock is taken.
    /// </summary>
    private async Task<(GitRepositoryReader.GitLayout Layout, IDisposable Scope)> EnterAsync(
        string repository,
        CancellationToken cancellationToken
    ) {
        ArgumentException.ThrowIfNullOrWhiteSpace(repository);
        var layout = await reader.LocateAsync(repository, cancellationToken).ConfigureAwait(false)
            ?? throw new DirectoryNotFoundException("The worktree is unavailable.");
        // Resolved paths are compared by string equality, so passing a subdirectory such as
        // worktree/src does not match and is refused.
        if (paths.Resolve(repository) != layout.WorktreePath) {
            throw new ArgumentException(
                "This Git operation requires the worktree root, not a subdirectory.",
                nameof(repository)
            );
        }

        await paths.RequireWriteAsync(
            [layout.CommonDirectory, layout.WorktreePath],
            cancellationToken
        ).ConfigureAwait(false);
        // The lock is keyed on the common directory rather than the worktree, so worktrees sharing
        // one common directory also share one lock.
        return (layout, await locks.EnterAsync(layout.CommonDirectory, cancellationToken)
            .ConfigureAwait(false));
    }

    private async Task<bool> IsSetAsync(
        string worktree,
        string key,
        CancellationToken cancellationToken
    ) {
        var result = await git.RunReadAsync(worktree, ["config", "--get", key], cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // An exit code of 1 with no diagnostic counts as an unset key. Any other result goes to
        // GitOperationChecks.Check, and if that returns, the key counts as set.
        if (result.Exit is { ExitCode: 1, Diagnostic: null }) {
            return false;
        }
        GitOperationChecks.Check(result, "read the merge tool configuration");
        return true;
    }

    private async Task<GitCommandResult> RunAsync(
        string worktree,
        IReadOnlyList<string> arguments,
        string action,
        CancellationToken cancellationToken
    ) {
        // Cancellation before the process starts throws. Cancellation during the run instead
        // becomes an Unknown result, because the command may already have acted.
        cancellationToken.ThrowIfCancellationRequested();
        GitRunResult result;
        try {
            result = await git.RunAsync(worktree, arguments, cancellationToken).ConfigureAwait(false);
        } catch (Exception error) when (error is IOException or OperationCanceledException) {
            return new GitCommandResult(
                GitCommandState.Unknown,
                null,
                $"{UnknownDiagnostic} The run ended ({error.GetType().Name}): {error.Message}"
            );
        }

        if (result.Exit.ExitCode is not int exitCode) {
            return new GitCommandResult(GitCommandState.Unknown, null, UnknownDiagnostic);
        }

        var output = Encoding.UTF8.GetString(result.Output);
        var errors = Encoding.UTF8.GetString(result.Errors);
        // This check comes before the exit-code check, so a '!' status line is reported as
        // RemoteRejected even when git exits 0. Only push passes --porcelain here.
        if (
            arguments.Contains("--porcelain")
            && output.Split('\n').Any(line => line.StartsWith('!'))
        ) {
            return new GitCommandResult(
                GitCommandState.Failed,
                GitFailure.RemoteRejected,
                "The remote rejected this push. Fetch and review the branch state."
            );
        }
        if (exitCode == 0) {
            return new GitCommandResult(GitCommandState.Completed, null, null);
        }

        // Stdout and stderr are joined and matched against known message text. The checks run in a
        // fixed order, and the first match wins: authentication, then missing upstream, then an
        // unavailable merge tool.
        var combined = output + "\n" + errors;
        if (
            combined.Contains("Authentication failed", StringComparison.Ordinal)
            || combined.Contains("could not read Username", StringComparison.Ordinal)
        ) {
            return new GitCommandResult(
                GitCommandState.Failed,
                GitFailure.AuthenticationFailed,
                "Git could not authenticate with the configured remote."
            );
        }
        if (
            combined.Contains("has no upstream branch", StringComparison.Ordinal)
            || combined.Contains("There is no tracking information", StringComparison.Ordinal)
        ) {
            return new GitCommandResult(
                GitCommandState.Failed,
                GitFailure.NoUpstream,
                "The current branch has no configured upstream."
            );
        }
        // This check applies only to mergetool runs, so the same phrase in fetch, pull or push
        // output falls through to CommandFailed.
        if (
            arguments.Contains("mergetool")
            && combined.Contains("is not available as", StringComparison.Ordinal)
        ) {
            return new GitCommandResult(
                GitCommandState.Failed,
                GitFailure.MergeToolUnavailable,
                ToolDiagnostic
            );
        }

        // The invariant culture keeps the exit code free of locale formatting, giving, for
        // example, "Git failed to pull (exit 128)."
        var summary = string.Create(
            CultureInfo.InvariantCulture,
            $"Git failed to {action} (exit {exitCode})."
        );
        // When Reason returns null, the message is just the summary plus the refresh hint.
        // Otherwise the reason sits between them.
        var reason = GitOperationChecks.Reason(result.Errors);
        return new GitCommandResult(
            GitCommandState.Failed,
            GitFailure.CommandFailed,
            summary + (reason is not null ? " " + reason : string.Empty) + " Refresh to inspect the repository."
        );
    }
}
