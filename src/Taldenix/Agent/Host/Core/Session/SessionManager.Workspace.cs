/*
 * Builds a session workspace folder under the configured worktrees root and creates one git
 * worktree per usable repository entry, collecting each refused or failed entry as a skip. Access
 * is granted to the folder and destinations before provisioning and restored if provisioning
 * throws or yields no worktrees; otherwise the session's workspace is updated with the kept paths.
 * Inside a turn an invalid entry fails the whole call and creation failures are not skipped, while
 * outside a turn both are tolerated and the resulting worktree is marked as movable.
 */
using System.IO;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager
{
    private async Task<WorkspaceBuild> BuildWorkspaceAsync(
        IReadOnlyList<WorkspaceRepository> entries,
        string? sourceRef,
        string branch,
        StoredSession record,
        bool inTurn,
        ICoreGit coreGit,
        CancellationToken cancellationToken)
    {
        if (inTurn)
        {
            WorkspaceRepository? invalid = entries.FirstOrDefault(entry => entry.Problem is not null);
            if (invalid is not null)
            {
                throw new InvalidOperationException(
                    $"The workspace repository entry \"{invalid.Entry}\" is not valid: {invalid.Problem}.");
            }
        }

        // skips is indexed like entries, so a skip reported later by git lands at the position of
        // its entry.
        SkippedRepository?[] skips = new SkippedRepository?[entries.Count];
        for (int index = 0; index < entries.Count; index++)
        {
            string? reason = entries[index].Problem;
            if (reason is not null)
            {
                skips[index] = new SkippedRepository(SkippedName(entries[index]), reason);
            }
        }

        int[] admitted = Enumerable.Range(0, entries.Count)
            .Where(index => skips[index] is null)
            .ToArray();

        // With no admitted entries nothing is granted or created, and the result carries only the
        // skips.
        if (admitted.Length == 0)
        {
            return new WorkspaceBuild(null, [.. skips.OfType<SkippedRepository>()]);
        }

        string worktreesRoot = await settings.ReadWorktreesRootAsync(cancellationToken).ConfigureAwait(false);
        // Slashes in the branch become dashes, so branch "feature/login" gives the folder
        // "feature-login" under the root.
        string folder = Path.Combine(worktreesRoot, branch.Replace('/', '-'));

        // Silently continuing an existing folder would materialize another session's tree as empty
        // and complete it — a creation that targets existing work selects the workspace instead.
        if (GitPathChecks.NamedPathExists(folder))
        {
            throw new ArgumentException(
                $"The workspace folder {folder} already exists. Select it by its path to return to it.",
                nameof(branch));
        }

        // Destinations are computed for every entry so reported skips can be matched back by
        // index, while scopes cover only admitted entries.
        string[] destinations = entries.Select(entry => DestinationFor(entry, folder)).ToArray();

        string[] scopes = admitted.Select(index => destinations[index]).ToArray();

        HostScopeTarget workspaceScope = new(HostScopeKind.Session, record.Id);
        // The returned grant value is what RestoreAsync takes to undo this access change on
        // failure.
        long grant = await GrantAsync(record, [folder, .. scopes]).ConfigureAwait(false);
        WorkspaceCreateResult created;
        try
        {
            await using ProvisioningGit provisioning = await ProvisioningGitAsync(
                workspaceScope,
                coreGit,
                folder,
                [folder, .. scopes],
                [.. admitted.Select(index => entries[index].Repository)],
                !inTurn,
                cancellationToken).ConfigureAwait(false);

            created = await provisioning.Git.CreateWorkspaceAsync(
                workspaceScope,
                new WorkspaceCreateRequest(
                    folder,
                    branch,
                    [.. admitted.Select(index => ToWorkspaceRepository(entries[index], sourceRef))],
                    SkipFailures: !inTurn),
                new WorkspaceActor(record.Id.ToString(), inTurn ? "workspace creation" : "session initialization"),
                cancellationToken).ConfigureAwait(false);

            // Each skip reported by creation is mapped back to its entry by comparing destination
            // paths.
            foreach (var skip in created.Skipped)
            {
                int at = Array.FindIndex(destinations, destination => IsSkippedDestination(destination, folder, skip));
                skips[at] = new SkippedRepository(SkippedName(entries[at]), skip.Reason);
            }
        }
        catch (Exception)
        {
            await RestoreAsync(record, grant).ConfigureAwait(false);
            throw;
        }

        SkippedRepository[] rejected = skips.OfType<SkippedRepository>().ToArray();
        // No worktree was created, so the grant is rolled back and no workspace is returned, only
        // the skips.
        if (created.Worktrees.Count == 0)
        {
            await RestoreAsync(record, grant).ConfigureAwait(false);
            return new WorkspaceBuild(null, rejected);
        }

        string[] kept = created.Worktrees.Select(worktree => worktree.Path).ToArray();
        await UpdateWorkspaceAsync(
            record,
            grant,
            [folder, .. kept],
            inTurn ? null : folder,
            !inTurn,
            null,
            [.. scopes.Except(kept, StringComparer.Ordinal)],
            folder).ConfigureAwait(false);
        return new WorkspaceBuild(new SessionWorktree(
            Path: folder,
            Branch: branch,
            Repository: string.Join(", ", created.Worktrees.Select(worktree => worktree.Repository.SourceRepository)))
        {
            Worktrees = [.. created.Worktrees.Select(worktree => ToSessionWorktree(worktree, branch))],
            Moves = !inTurn,
        }, rejected);
    }
}
