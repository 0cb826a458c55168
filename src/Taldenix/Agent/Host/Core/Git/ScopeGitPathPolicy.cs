/*
 * Answers Git's path questions against the conversation's file scope. Resolve delegates to
 * ToolPaths.Real, and read access looks up a single entry. Write checks and the clone directory
 * use a fresh scope snapshot taken on each call.
 */
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Git;

internal sealed class ScopeGitPathPolicy(IFileScope files) : IGitPathPolicy
{
    public string Resolve(string path) => ToolPaths.Real(path);

    public async ValueTask<GitPathAccess> GetReadAccessAsync(
        string absolutePath, CancellationToken cancellationToken)
    {
        // A path the scope refuses maps to Refused instead of throwing. A null entry maps to
        // Absent, a regular file to File, and anything else to Directory.
        try
        {
            var entry = await files.GetInfoAsync(absolutePath, cancellationToken).ConfigureAwait(false);
            if (entry is null) return GitPathAccess.Absent;
            return entry.Kind == FileEntryKind.File
                ? GitPathAccess.File
                : GitPathAccess.Directory;
        }
        catch (UnauthorizedAccessException) { return GitPathAccess.Refused; }
    }

    public async ValueTask RequireWriteAsync(
        IReadOnlyList<string> absolutePaths,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(absolutePaths);
        // The write check runs against the snapshot taken here, and the paths are copied into an
        // array before GitOperationChecks.RequireWrites receives them.
        var snapshot = await files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        GitOperationChecks.RequireWrites(snapshot, [.. absolutePaths]);
    }

    /// <summary>
    /// The destination is not consulted: a clone always starts in the scope's working directory,
    /// and a scope that has none throws.
    /// </summary>
    public async ValueTask<string> GetCloneWorkingDirectoryAsync(
        string destination, CancellationToken cancellationToken)
        => (await files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory
            ?? throw new InvalidOperationException("The requested scope has no working directory.");
}
