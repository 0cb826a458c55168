/*
 * Resolves stable ids for a Git repository, branch and worktree within one source, reusing the id
 * of a matching stored row or minting a new Guid, and writing the record either way. Each kind
 * loads its stored list once per instance and appends new ids to it, so later calls reuse them
 * without another query. The repository id must come first because branch and worktree lookups are
 * keyed by it.
 */
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Npgsql;

namespace Taldenix.Search.Service.Sources;

internal sealed class GitIdentity
{
    private readonly SourceWrites writes;
    private readonly ISourceFileSystem files;
    private List<KnownRepository>? repositories;
    private List<KnownBranch>? branches;
    private List<KnownWorktree>? worktrees;

    public GitIdentity(SourceWrites writes, ISourceFileSystem files)
    {
        this.writes = writes;
        this.files = files;
    }

    internal async Task<Guid> RepositoryAsync(
        SourceSnapshot source,
        GitInventory inventory,
        CancellationToken token)
    {
        var commonProbe = await files.ProbeAsync(inventory.Repository.CommonDirectory, token)
            .ConfigureAwait(false);
        // A probe with no resolved path stops the call with an IOException before anything is
        // loaded or written.
        var common = commonProbe.Path
            ?? throw new IOException("The Git common directory is unavailable.");
        // Loaded only on the first call; later calls reuse and extend this list instead of
        // querying again.
        repositories ??= (await writes.RepositoriesAsync(source.Registration.SourceId, token)
            .ConfigureAwait(false)).ToList();
        // Matching uses path equivalence on the resolved locator, not string equality, so two
        // spellings of one directory map to the same id.
        var existing = repositories.FirstOrDefault(r => SamePath(r.CommonDirectory, common.Locator));
        var repositoryId = existing?.Id ?? Guid.NewGuid();
        await writes.RepositoryAsync(
            source,
            repositoryId,
            common.Locator,
            inventory.Repository.ObjectFormat.ToString().ToLowerInvariant(),
            token).ConfigureAwait(false);
        // The write runs for existing ids too; only a newly minted id is added, keeping one cached
        // entry per id.
        if (!repositories.Any(r => r.Id == repositoryId)) {
            repositories.Add(new KnownRepository(repositoryId, common.Locator));
        }

        return repositoryId;
    }

    internal async Task<Guid?> BranchAsync(
        SourceSnapshot source,
        Guid repositoryId,
        string? fullRef,
        CancellationToken token)
    {
        // With no ref there is no branch to record, so null is returned and nothing is loaded or
        // written.
        if (fullRef is null) {
            return null;
        }

        branches ??= (await writes.BranchesAsync(source.Registration.SourceId, token)
            .ConfigureAwait(false)).ToList();
        var branchId = branches.FirstOrDefault(
                b => b.RepositoryId == repositoryId && b.RefName == fullRef)?.Id
            ?? Guid.NewGuid();
        await writes.BranchAsync(source, branchId, repositoryId, fullRef, token)
            .ConfigureAwait(false);
        if (!branches.Any(b => b.Id == branchId)) {
            branches.Add(new KnownBranch(branchId, repositoryId, fullRef));
        }

        return branchId;
    }

    internal async Task<Guid> WorktreeAsync(
        SourceSnapshot source,
        Guid repositoryId,
        string worktreePath,
        string headCommit,
        Guid? branchId,
        CancellationToken token)
    {
        worktrees ??= (await writes.WorktreesAsync(source.Registration.SourceId, token)
            .ConfigureAwait(false)).ToList();
        var worktreeId = worktrees.FirstOrDefault(
                w => w.RepositoryId == repositoryId && SamePath(w.Path, worktreePath))?.Id
            ?? Guid.NewGuid();
        await writes.WorktreeAsync(
            source,
            worktreeId,
            repositoryId,
            worktreePath,
            branchId,
            headCommit,
            token).ConfigureAwait(false);
        if (!worktrees.Any(w => w.Id == worktreeId)) {
            worktrees.Add(new KnownWorktree(worktreeId, repositoryId, worktreePath));
        }

        return worktreeId;
    }

    /// <summary>
    /// Two paths count as the same only when each contains the other.
    /// </summary>
    private bool SamePath(string left, string right)
        => files.Contains(left, right) && files.Contains(right, left);
}
