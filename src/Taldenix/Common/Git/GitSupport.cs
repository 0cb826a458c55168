using System.Text;

namespace Taldenix.Common.Git;

/// <summary>One worktree from <c>git worktree list --porcelain</c>; Head is null for an unborn branch.</summary>
public sealed record GitWorktreeEntry(string Path, string? Branch, string? Head, bool Bare, bool Locked);

/// <summary>Turns a finished git run into an exception when it did not succeed.</summary>
internal static class GitOperationChecks
{
    /// <summary>Throws when the run timed out, could not start or exited non-zero.</summary>
    internal static void Check(GitRunResult result, string action)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.TimedOut)
        {
            throw new GitOperationException(GitFailure.CommandFailed, $"Git timed out trying to {action}.");
        }

        if (result.Exit is not { ExitCode: 0, Diagnostic: null })
        {
            string detail = Reason(result.Errors) ?? result.Exit.Diagnostic ?? $"exit {result.Exit.ExitCode}";
            throw new GitOperationException(GitFailure.CommandFailed, $"Git failed to {action}: {detail}");
        }
    }

    /// <summary>
    /// The same check for a change: the message says the change may have happened in part, since
    /// git stopped after it started.
    /// </summary>
    internal static void RequireCompleted(GitRunResult result, string action)
    {
        try
        {
            Check(result, action);
        }
        catch (GitOperationException failure)
        {
            throw new GitOperationException(failure.Failure, failure.Message + " The repository may be partly changed.");
        }
    }

    /// <summary>The last non-empty line git wrote to its error stream, or null when it wrote none.</summary>
    internal static string? Reason(byte[]? errors)
    {
        if (errors is null || errors.Length == 0)
        {
            return null;
        }

        return Encoding.UTF8.GetString(errors)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault();
    }
}

/// <summary>Checks and conversions for git paths and object ids.</summary>
internal static class GitPaths
{
    private static readonly UTF8Encoding Strict = new(false, true);

    /// <summary>A full lowercase hexadecimal object id of the repository's hash length.</summary>
    internal static bool IsObjectId(ReadOnlySpan<char> value, GitObjectFormat format)
    {
        int length = format == GitObjectFormat.Sha1 ? 40 : 64;
        if (value.Length != length)
        {
            return false;
        }

        foreach (char character in value)
        {
            if (character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A non-empty path below the worktree: not rooted and with no empty, "." or ".." segment.</summary>
    internal static bool IsRelativePath(string path) =>
        path.Length > 0
        && !Path.IsPathRooted(path)
        && path.Split('/', '\\').All(segment => segment is not ("" or "." or ".."));

    /// <summary>The absolute path of a worktree-relative git path.</summary>
    internal static string Combine(string worktree, string relative) =>
        Path.GetFullPath(Path.Combine(worktree, relative.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>Git's output as text; bytes that are not UTF-8 are refused rather than replaced.</summary>
    internal static string Decode(byte[] output)
    {
        try
        {
            return Strict.GetString(output);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("Git returned text that is not UTF-8.", exception);
        }
    }
}

/// <summary>Object-store lookups.</summary>
internal static class GitObjects
{
    /// <summary>Whether the object is in the local store; a partial clone is not asked to fetch it.</summary>
    internal static async Task<bool> IsPresentAsync(GitCommands git, string worktree, string objectId, CancellationToken cancellationToken)
    {
        GitRunResult run = await git.RunReadAsync(worktree, ["--no-lazy-fetch", "cat-file", "-e", objectId],
            cancellationToken: cancellationToken).ConfigureAwait(false);
        if (run.Exit is { ExitCode: 129, Diagnostic: null })
        {
            // A git older than 2.44 has no --no-lazy-fetch; its plain lookup is the best it offers.
            run = await git.RunReadAsync(worktree, ["cat-file", "-e", objectId], cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        if (run.Exit is { ExitCode: 0, Diagnostic: null })
        {
            return true;
        }

        // cat-file -e answers a missing object with exit 1; anything else is a failed lookup.
        if (run.Exit is { ExitCode: 1, Diagnostic: null } && !run.TimedOut)
        {
            return false;
        }

        GitOperationChecks.Check(run, "look up an object");
        return false;
    }
}

/// <summary>File-system checks for paths git is about to create.</summary>
public static class GitPathChecks
{
    /// <summary>Whether anything stands at the path: a file, a folder or a link, even a dangling one.</summary>
    public static bool NamedPathExists(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget is not null;
    }
}

/// <summary>Reads the installed git's version once, to tell whether git can be used at all.</summary>
public static class GitVersion
{
    public static async Task<GitCapabilities> ReadAsync(IGitProcessLauncher processes, string workingDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(processes);
        GitRunResult run;
        try
        {
            run = await new GitCommands(processes, GitReadPolicy.Configured)
                .RunAsync(workingDirectory, ["--version"], cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new GitCapabilities(false, "Git could not be started: " + exception.Message);
        }

        string text = Encoding.UTF8.GetString(run.Output).Trim();
        return run.Exit is { ExitCode: 0, Diagnostic: null } && text.StartsWith("git version ", StringComparison.Ordinal)
            ? new GitCapabilities(true)
            : new GitCapabilities(false, "Git did not report its version: " + (GitOperationChecks.Reason(run.Errors) ?? run.Exit.Diagnostic ?? text));
    }
}

/// <summary>Reads repositories: locates worktrees and answers path-policy questions.</summary>
internal sealed partial class GitRepositoryReader
{
    /// <summary>
    /// Where a worktree is: its top folder, the common git directory its repository shares with
    /// other worktrees, the commit HEAD names (null before the first commit) and the branch HEAD
    /// points at (null when detached).
    /// </summary>
    internal sealed record GitLayout(string WorktreePath, string CommonDirectory, string? HeadCommit, string? BranchRef);

    /// <summary>Whether the path policy lets git read the path: it exists and is not refused.</summary>
    internal static async Task<bool> PermitsAsync(IGitPathPolicy paths, string target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);
        GitPathAccess access = await paths.GetReadAccessAsync(target, cancellationToken).ConfigureAwait(false);
        return access is GitPathAccess.File or GitPathAccess.Directory;
    }
}
