/*
 * Resolves a requested path through the checked canonical resolution and accepts it only when it
 * names an existing directory. It returns either the resolved path or a diagnostic, never both.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

// Resolves a requested repository folder; a file is refused.
internal static class GitRepositories
{
    public static async Task<(string? Relative, ToolDiagnostic? Problem)> ResolveAsync(
        AgentToolExecutionContext context,
        string field, string requested, ToolEffect effect, CancellationToken cancellationToken)
    {
        var (resolved, problem) = await CanonicalPath.ResolveCheckedAsync(context, field, requested, effect, cancellationToken).ConfigureAwait(false);
        if (problem is not null)
        {
            return (null, problem);
        }

        // Resolution can succeed without finding anything; that case is reported as missing under
        // the requested text, not the resolved path.
        if (resolved.Entry is null)
        {
            return (null, ToolErrors.Missing(requested));
        }

        return resolved.Entry.Kind == FileEntryKind.Directory
            ? (resolved.Path, null)
            : (null, ToolErrors.InvalidInput(field, "names a file, not a repository folder"));
    }
}
