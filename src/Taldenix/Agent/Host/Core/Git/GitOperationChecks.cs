/*
 * Gates Git write operations by checking each target path against the file scope's permission mode
 * and roots.
 */
using System;
using System.Linq;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Git;

internal static class GitOperationChecks
{
    internal static void RequireWrites(FileScopeSnapshot files, params string[] paths)
    {
        foreach (string path in paths)
        {
            // Read-only roots are passed as write-denied and the other roots as allowed ones, with
            // an empty first argument.
            PermissionDecision decision = PermissionEvaluator.Decide(
                [],
                files.Mode,
                ToolEffect.Write,
                new PrimaryInput(PrimaryInputKind.File, path),
                files.Roots.Where(root => !root.ReadOnly).Select(root => root.Path).ToArray(),
                writeDenied: files.Roots.Where(root => root.ReadOnly).Select(root => root.Path).ToArray());
            // Any decision other than Allow stops at that path with the evaluator's reason, and an
            // empty path list passes.
            if (decision.Action is not PermissionAction.Allow)
                throw new UnauthorizedAccessException(decision.Reason);
        }
    }
}
