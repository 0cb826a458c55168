/*
 * Resolves a session's snapshot build and wraps its workspace path and binding in a
 * SessionWorktree.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
{
    // Resolve the worktree's workspace and take its binding into the branch snapshot.
    private async Task<SessionWorktree> PrepareWorktreeSnapshotAsync(Guid sessionId, bool inTurn, CancellationToken cancellationToken, string? branch = null, string? sourceRef = null)
    {
        WorkspaceBuild build = await ResolveSnapshotBuildAsync(sessionId, inTurn, cancellationToken).ConfigureAwait(false);
        // The fourth field is always null here; branch and source ref pass through unchanged and
        // default to null.
        return new SessionWorktree(sessionId, build.WorkspacePath, build.Binding, null, branch, sourceRef);
    }
}
