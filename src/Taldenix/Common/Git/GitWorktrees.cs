/*
 * Manages Git linked worktrees: it creates them on new branches from a resolved commit,
 * re-attaches retained branches, attaches local or remote-tracking branches, removes them gently
 * or by force, and locks, unlocks and prunes them. Most mutating methods follow the same order.
 * They locate the repository through reader, ask the path policy for write access, and enter the
 * gate from locks keyed by the common directory. They then re-check state, run Git through git,
 * and read the result back through reader to verify it. Creation is two-phase: PrepareAsync
 * resolves a commit and checks the branch name under the gate, and CreatePreparedAsync repeats
 * those checks under the gate before running worktree add. When a new worktree fails verification,
 * the methods throw and leave Git's work in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Taldenix.Common.Git
{
    /// <summary>
    /// Holds no state beyond its four collaborators. All serialization between concurrent calls
    /// comes from the gate entered through locks, keyed by the repository's common directory.
    /// </summary>
    internal sealed class GitWorktrees
    {
        /// <summary>
        /// Runs Git commands in a given directory. The results either go to
        /// GitOperationChecks.Check or are read by exit code.
        /// </summary>
        private readonly GitCommands git;

        /// <summary>
        /// Locates repositories, reads command output, resolves commits and inspects worktrees. It
        /// is used both before acting and to verify Git's result afterwards.
        /// </summary>
        private readonly GitRepositoryReader reader;

        /// <summary>
        /// Supplies the disposable operation gate. Every worktree that shares one common directory
        /// is serialized behind the same gate.
        /// </summary>
        private readonly GitRepositoryLocks locks;

        /// <summary>
        /// Resolves paths to the form that is compared against layouts from reader, and decides
        /// read and write access for each path.
        /// </summary>
        private readonly IGitPathPolicy paths;

        public GitWorktrees(GitCommands git,GitRepositoryReader reader,GitRepositoryLocks locks,IGitPathPolicy paths)
        {
            this.git=git;
            this.reader=reader;
            this.locks=locks;
            this.paths=paths;
        }
        // Creates a distinct working directory on a fixed branch derived from the
        // exact resolved commit of a caller-chosen source ref.
        internal async Task<GitWorktreeSnapshot> CreateAsync(GitWorktreeRequest request,CancellationToken cancellationToken=default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentException.ThrowIfNullOrWhiteSpace(request.WorktreePath);
            // Relative paths are rejected so the destination never depends on the process's
            // current directory.
            if(!Path.IsPathFullyQualified(request.WorktreePath))
            {
                throw new ArgumentException("A worktree needs an exact absolute path.",nameof(request));
            }
            // PrepareAsync releases the gate before it returns, and CreatePreparedAsync enters it
            // again. That is why the prepared values are re-verified there instead of being
            // trusted.
            PreparedGitWorktree prepared=await PrepareAsync(request.RepositoryPath,request.SourceRef,request.BranchName,cancellationToken).ConfigureAwait(false);
            return await CreatePreparedAsync(prepared,request.WorktreePath,cancellationToken).ConfigureAwait(false);
        }
        // Completes a reservation under the repository's operation gate.  An
        // unborn repository has no base commit; the worktree is then created
        // on a new orphan branch.
        internal async Task<GitWorktreeSnapshot> CreatePreparedAsync(PreparedGitWorktree prepared,string worktreePath,CancellationToken cancellationToken=default)
        {
            ArgumentNullException.ThrowIfNull(prepared);
            ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
            if(!Path.IsPathFullyQualified(worktreePath))
            {
                throw new ArgumentException("A worktree needs an exact absolute path.",nameof(worktreePath));
            }
            // Only a full object name passes: 40 hex digits (SHA-1) or 64 (SHA-256). For example,
            // "main" fails on length, and a 40-character string containing 'z' fails the hex test.
            // A null BaseCommit is allowed and means the unborn case.
            if(prepared.BaseCommit is not null
                && (prepared.BaseCommit.Length is not 40 and not 64
                    || prepared.BaseCommit.Any(character=>!char.IsAsciiHexDigit(character)))
            )
            {
                throw new ArgumentException("Prepared worktree creation requires a resolved commit, never a moving ref.",nameof(prepared));
            }
            // The repository is located again from its path, and its common directory must equal
            // the one recorded at preparation. A different repository now at that path is refused
            // instead of receiving the branch.
            GitRepositoryReader.GitLayout repository=await reader.LocateAsync(prepared.RepositoryPath,cancellationToken).ConfigureAwait(false)??throw new DirectoryNotFoundException("The source repository is unavailable.");
            if(repository.CommonDirectory!=prepared.CommonDirectory)
            {
                throw new IOException("The prepared repository identity changed.");
            }
            // The destination is resolved before the write check, so the access check and the Git
            // arguments both use the resolved form. The existence check below still inspects the
            // raw path.
            string destination=paths.Resolve(worktreePath);
            await paths.RequireWriteAsync(new[]{repository.CommonDirectory,destination},cancellationToken).ConfigureAwait(false);
            using IDisposable operation=await locks.EnterAsync(repository.CommonDirectory,cancellationToken).ConfigureAwait(false);
            // This check runs only after entering the gate, so no other operation gated on the
            // same common directory can create the destination between the check and worktree add.
            if(GitPathChecks.NamedPathExists(worktreePath))
            {
                throw new IOException("The requested worktree destination already exists.");
            }
            // Validation is repeated here because this method takes the prepared value as given.
            // It does not require the value to come from PrepareAsync.
            ValidateBranchName(prepared.BranchName);
            string? baseCommit=null;
            if(prepared.BaseCommit is null)
            {
                // Orphan preparation still reserves only a valid, currently
                // unused branch identity.
                await CheckNewBranchAsync(repository,prepared.BranchName,cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The recorded commit is passed as the source ref, so it re-resolves to itself.
                // Under this gate, that also confirms the branch name is still unused. The commit
                // handed to Git below is the re-resolved value.
                PreparedGitWorktree rechecked=await PrepareUnderLockAsync(repository,prepared.BaseCommit,prepared.BranchName,cancellationToken).ConfigureAwait(false);
                baseCommit=rechecked.BaseCommit;
            }
            string branchRef="refs/heads/"+prepared.BranchName;
            // --no-track stops Git from configuring upstream tracking. "--" ends the options, so
            // the destination can never be read as an option. The commit comes last as the start
            // point; the orphan form has none.
            string[] arguments=baseCommit is null
                ? new[]{"worktree","add","--orphan","-b",prepared.BranchName,"--",destination}
                : new[]{"worktree","add","--no-track","-b",prepared.BranchName,"--",destination,baseCommit};
            // Runs from the repository's own worktree path. Check receives the raw result together
            // with the action name.
            GitOperationChecks.Check(await git.RunAsync(repository.WorktreePath,arguments,cancellationToken).ConfigureAwait(false),"create worktree");
            // The new worktree is read back from disk and must report the same common directory
            // and the expected ref, e.g. "refs/heads/feature" for BranchName "feature". A mismatch
            // throws and leaves the new worktree and branch in place.
            GitRepositorySnapshot created=await reader.InspectAsync(destination,cancellationToken).ConfigureAwait(false)??throw new IOException("Git did not leave a readable worktree; no automatic cleanup was attempted.");
            if(created.CommonDirectory!=repository.CommonDirectory||created.BranchRef!=branchRef)
            {
                throw new IOException("The created worktree identity changed; no automatic cleanup was attempted.");
            }
            // BaseCommit stays null for an orphan worktree, and DeleteCreatedBranchAsync later
            // refuses such a snapshot.
            return new GitWorktreeSnapshot(created.CommonDirectory,created.WorktreePath,branchRef,baseCommit);
        }
        // The exact archived commit must still match before Git re-attaches
        // the retained branch.
        internal async Task<GitWorktreeSnapshot> ReattachPreparedAsync(
            PreparedGitWorktree prepared,
            string worktreePath,
            string expectedHead,
            CancellationToken cancellationToken=default)
        {
            ArgumentNullException.ThrowIfNull(prepared);
            ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
            if(!Path.IsPathFullyQualified(worktreePath))
            {
                throw new ArgumentException("A worktree needs an exact absolute path.",nameof(worktreePath));
            }
            // Uses the same rule as the prepared base commit: only a 40- or 64-character hex
            // object name is accepted. A symbolic name such as "HEAD" is refused before any I/O.
            if(string.IsNullOrWhiteSpace(expectedHead)
                || (expectedHead.Length is not 40 and not 64)
                || expectedHead.Any(character=>!char.IsAsciiHexDigit(character)))
            {
                throw new ArgumentException("Reattachment requires the recorded retained commit.",nameof(expectedHead));
            }
            ValidateBranchName(prepared.BranchName);
            GitRepositoryReader.GitLayout repository=await reader.LocateAsync(prepared.RepositoryPath,cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The source repository is unavailable.");
            // Compares the located common directory with the recorded one, so a different
            // repository at the same path is refused.
            if(repository.CommonDirectory!=prepared.CommonDirectory)
            {
                throw new IOException("The recorded repository identity changed.");
            }
            string destination=paths.Resolve(worktreePath);
            await paths.RequireWriteAsync(new[]{repository.CommonDirectory,destination},cancellationToken).ConfigureAwait(false);
            using IDisposable operation=await locks.EnterAsync(repository.CommonDirectory,cancellationToken).ConfigureAwait(false);
            // Checked inside the gate, for the same reason as in CreatePreparedAsync.
            if(GitPathChecks.NamedPathExists(worktreePath))
            {
                throw new IOException("The archived worktree destination is already occupied.");
            }
            string branchRef="refs/heads/"+prepared.BranchName;
            // check-ref-format fails for a malformed full ref, so a name Git would never accept
            // stops here before the branch is resolved.
            GitOperationChecks.Check(
                await git.RunAsync(prepared.RepositoryPath,new[]{"check-ref-format",branchRef},cancellationToken).ConfigureAwait(false),
                "validate the retained branch"
            );
            // The branch's current commit must equal expectedHead by exact string comparison. If
            // new commits moved the branch after archival, this throws before anything is checked
            // out.
            string? head=await reader.ResolveCommitAsync(prepared.RepositoryPath,branchRef,cancellationToken).ConfigureAwait(false);
            if(head!=expectedHead)
            {
                throw new IOException("The retained worker branch changed since archival.");
            }
            // Without -b, worktree add checks out the existing branch. --no-guess-remote keeps Git
            // from turning to a remote-tracking branch of the same name.
            GitOperationChecks.Check(
                await git.RunAsync(
                    prepared.RepositoryPath,
                    new[]{"worktree","add","--no-guess-remote","--",destination,prepared.BranchName},
                    cancellationToken
                ).ConfigureAwait(false),
                "reattach the retained worker branch"
            );
            GitRepositorySnapshot created=await reader.InspectAsync(destination,cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("Git did not leave a readable retained worktree.");
            // Three things must match: the common directory, the branch ref and the checked-out
            // commit. A branch that moved between the check above and the checkout is caught here.
            if(
                created.CommonDirectory!=prepared.CommonDirectory
                || created.BranchRef!=branchRef
                || created.HeadCommit!=expectedHead
            )
            {
                throw new IOException("The reattached worktree identity changed; no automatic cleanup was attempted.");
            }
            return new GitWorktreeSnapshot(created.CommonDirectory,created.WorktreePath,branchRef,expectedHead);
        }
        // Deletion is exact: it names the recorded base commit, so Git refuses
        // to delete the branch once it points anywhere else.
        internal async Task DeleteCreatedBranchAsync(GitWorktreeSnapshot created,CancellationToken cancellationToken=default)
        {
            ArgumentNullException.ThrowIfNull(created);
            // An orphan creation records no base commit, so there is no old value to pass. The
            // call is refused before the gate is taken.
            string baseCommit=created.BaseCommit
                ?? throw new ArgumentException("A branch created with no commits has no ref to delete.",nameof(created));
            using IDisposable operation=await locks.EnterAsync(created.CommonDirectory,cancellationToken).ConfigureAwait(false);
            // update-ref -d with an old value deletes the ref only while it still equals that
            // value. Running from the common directory does not depend on the worktree folder.
            GitOperationChecks.Check(
                await git.RunAsync(created.CommonDirectory,new[]{"update-ref","-d",created.BranchRef,baseCommit},cancellationToken).ConfigureAwait(false),
                "delete the created branch"
            );
        }
        /// <summary>
        /// Gentle removal. With no expected preparation, RemoveCoreAsync removes only a clean
        /// worktree that loses nothing, and never forces.
        /// </summary>
        internal Task<GitRemovalResult> RemoveAsync(string worktreePath,CancellationToken cancellationToken=default)
            =>RemoveCoreAsync(worktreePath,null,cancellationToken);
        /// <summary>
        /// Owned removal. RemoveCoreAsync checks the worktree against expected and then removes it
        /// with force, discarding uncommitted changes.
        /// </summary>
        internal Task<GitRemovalResult> RemoveOwnedAsync(
            string worktreePath,
            PreparedGitWorktree expected,
            CancellationToken cancellationToken=default
        )
        {
            ArgumentNullException.ThrowIfNull(expected);
            return RemoveCoreAsync(worktreePath,expected,cancellationToken);
        }
        // May discard user work.  Runs under the operation gate; success is
        // verified by the absence of the path.
        internal async Task ForceRemoveAsync(
            string worktreePath,
            CancellationToken cancellationToken=default
        )
        {
            (GitRepositoryReader.GitLayout layout,IDisposable operation)=await EnterWorktreeAsync(
                worktreePath,
                cancellationToken
            ).ConfigureAwait(false);
            using(operation)
            {
                // The resolved argument must equal the located worktree path exactly, so only the
                // worktree's top folder is accepted for forced removal.
                if(layout.WorktreePath!=paths.Resolve(worktreePath))
                {
                    throw new ArgumentException(
                        "Removal requires the worktree's own folder.",
                        nameof(worktreePath)
                    );
                }
                // Checks write access on the worktree folder itself. EnterWorktreeAsync has
                // already checked the common directory.
                await paths.RequireWriteAsync(new[]{layout.WorktreePath},cancellationToken).ConfigureAwait(false);
                await ForceRemoveUnderLockAsync(layout,cancellationToken).ConfigureAwait(false);
            }
        }
        private async Task ForceRemoveUnderLockAsync(
            GitRepositoryReader.GitLayout layout,
            CancellationToken cancellationToken
        )
        {
            IReadOnlyList<GitWorktreeEntry> entries=GitWorktreeList.Parse(
                await reader.ReadAsync(
                    layout.WorktreePath,
                    new[]{"worktree","list","--porcelain"},
                    cancellationToken
                ).ConfigureAwait(false)
            );
            // Git lists the main worktree first. An empty list, or a first entry that resolves to
            // this layout, means this is the primary checkout, and it is never force-removed.
            if(
                entries.Count==0
                || paths.Resolve(entries[0].Path)==layout.WorktreePath
            )
            {
                throw new IOException("The primary checkout is not a removable linked worktree.");
            }
            // Runs from the common directory instead of from the worktree being deleted.
            GitRunResult result=await git.RunAsync(
                layout.CommonDirectory,
                new[]{"worktree","remove","--force","--",layout.WorktreePath},
                cancellationToken
            ).ConfigureAwait(false);
            // Success needs three things: a zero exit, no diagnostic, and the folder gone. The
            // existence check uses CancellationToken.None so cancellation after Git has acted
            // cannot skip verification. ExistsAsync can still throw if reading is refused.
            if(
                result.Exit.ExitCode==0
                && result.Exit.Diagnostic is null
                && !await ExistsAsync(layout.WorktreePath,CancellationToken.None)
                    .ConfigureAwait(false)
            )
            {
                return;
            }
            // Fallback when Git did not finish: the folder is deleted recursively, then worktree
            // prune drops Git's record of the missing folder. Check throws if prune fails.
            if(Directory.Exists(layout.WorktreePath))
            {
                Directory.Delete(layout.WorktreePath,true);
            }
            GitOperationChecks.Check(
                await git.RunAsync(
                    layout.CommonDirectory,
                    new[]{"worktree","prune"},
                    cancellationToken
                ).ConfigureAwait(false),
                "prune worktrees"
            );
        }
        // Without an expected preparation, only a worktree that can be removed
        // without loss is removed, without --force; anything else yields a
        // Retained outcome.  With an expected preparation, its repository, path
        // and branch are checked again under the operation gate before a forced
        // removal.
        private async Task<GitRemovalResult> RemoveCoreAsync(
            string worktreePath,
            PreparedGitWorktree? expected,
            CancellationToken cancellationToken
        )
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
            if(!Path.IsPathFullyQualified(worktreePath))
            {
                throw new ArgumentException("Removal requires the exact absolute worktree path.",nameof(worktreePath));
            }
            GitRepositoryReader.GitLayout? repository;
            // Locate failures of these two exception types are handled like a worktree that cannot
            // be located; other exceptions propagate.
            try
            {
                repository=await reader.LocateAsync(worktreePath,cancellationToken).ConfigureAwait(false);
            }
            catch(Exception error) when(error is IOException or NotSupportedException)
            {
                repository=null;
            }
            // With no repository there is no gate to enter, so nothing is removed. The result is
            // Retained with the preservation check, and it carries the path only if the path still
            // exists.
            if(repository is null)
            {
                GitPreservationCheck unreadable=await reader.CheckPreservationAsync(worktreePath,cancellationToken).ConfigureAwait(false);
                return new GitRemovalResult(
                    GitRemovalStatus.Retained,
                    unreadable,
                    await ExistsAsync(worktreePath,cancellationToken).ConfigureAwait(false)?worktreePath:null,
                    unreadable.BranchRef,
                    null
                );
            }
            using IDisposable operation=await locks.EnterAsync(repository.CommonDirectory,cancellationToken).ConfigureAwait(false);
            // Taken after entering the gate, so the check reflects state that no concurrent gated
            // operation can change before removal.
            GitPreservationCheck checkedNow=await reader.CheckPreservationAsync(worktreePath,cancellationToken).ConfigureAwait(false);
            // In gentle mode, any possible loss reported by the check retains the worktree without
            // running Git.
            if(expected is null && !checkedNow.CanRemoveWithoutLoss)
            {
                return new GitRemovalResult(
                    GitRemovalStatus.Retained,
                    checkedNow,
                    await ExistsAsync(worktreePath,cancellationToken).ConfigureAwait(false)?worktreePath:null,
                    checkedNow.BranchRef,
                    null
                );
            }
            // Inspect may find no readable worktree if the folder changed while this call waited
            // for the gate. That case throws instead of returning a result.
            GitRepositorySnapshot current=await reader.InspectAsync(worktreePath,cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("The worktree changed while waiting for its operation gate.");
            if(expected is not null)
            {
                // Compares the common directory, the ref built from the recorded branch name, and
                // the worktree path, all by exact string equality; the path is compared with the
                // argument as given. Any mismatch retains the worktree.
                if(current.CommonDirectory!=expected.CommonDirectory
                    || current.BranchRef!="refs/heads/"+expected.BranchName
                    || current.WorktreePath!=worktreePath
                )
                {
                    return new GitRemovalResult(
                        GitRemovalStatus.Retained,
                        checkedNow,
                        worktreePath,
                        current.BranchRef,
                        "The worktree no longer matches Core's recorded repository, path or retained branch."
                    );
                }
            }
            // Cross-checks the two reads taken under the gate. Because && binds tighter than ||,
            // the last term applies only to gentle removal: one modified file keeps the worktree,
            // while owned removal ignores status.
            if(
                current.CommonDirectory!=repository.CommonDirectory
                || current.BranchRef!=checkedNow.BranchRef
                || current.HeadCommit!=checkedNow.HeadCommit
                || expected is null && current.Status.Count!=0
            )
            {
                return new GitRemovalResult(
                    GitRemovalStatus.Retained,
                    checkedNow,
                    worktreePath,
                    current.BranchRef,
                    "Worktree identity or state changed during removal preparation."
                );
            }
            // A policy refusal here is returned as Retained rather than thrown. This differs from
            // the other entry points, where RequireWriteAsync errors propagate.
            try
            {
                await paths.RequireWriteAsync(new[]{current.CommonDirectory,current.WorktreePath},cancellationToken).ConfigureAwait(false);
            }
            catch(UnauthorizedAccessException)
            {
                return new GitRemovalResult(
                    GitRemovalStatus.Retained,
                    checkedNow,
                    worktreePath,
                    current.BranchRef,
                    "Current scope policy does not permit worktree removal."
                );
            }
            // Owned removal takes the forced path under the gate already held.
            // ForceRemoveUnderLockAsync still refuses the primary checkout and may throw.
            if(expected is not null)
            {
                await ForceRemoveUnderLockAsync(repository,cancellationToken).ConfigureAwait(false);
                return new GitRemovalResult(GitRemovalStatus.Removed,checkedNow,null,current.BranchRef,null);
            }
            // Gentle removal uses plain worktree remove with no --force, and the outcome is judged
            // below.
            GitRunResult removed=await git.RunAsync(
                current.CommonDirectory,
                new[]{"worktree","remove","--",current.WorktreePath},
                cancellationToken
            ).ConfigureAwait(false);
            // Checked with CancellationToken.None, as in the forced path. Failed carries the path
            // only if it still exists; no retry follows.
            bool remains=await ExistsAsync(current.WorktreePath,CancellationToken.None).ConfigureAwait(false);
            return removed.Exit.ExitCode==0 && removed.Exit.Diagnostic is null && !remains
                ? new GitRemovalResult(GitRemovalStatus.Removed,checkedNow,null,current.BranchRef,null)
                : new GitRemovalResult(
                    GitRemovalStatus.Failed,
                    checkedNow,
                    remains?current.WorktreePath:null,
                    current.BranchRef,
                    "Git did not confirm successful worktree removal; no retry or force was attempted."
                );
        }
        /// <summary>
        /// Maps the policy's read access to a boolean: Refused throws, Absent gives false, and any
        /// other value gives true.
        /// </summary>
        private async Task<bool> ExistsAsync(string path,CancellationToken cancellationToken)
        {
            GitPathAccess access=await paths.GetReadAccessAsync(path,cancellationToken).ConfigureAwait(false);
            if(access==GitPathAccess.Refused)
            {
                throw new UnauthorizedAccessException("The path policy refuses reading the path.");
            }
            return access!=GitPathAccess.Absent;
        }
        /// <summary>
        /// Idempotent: an already locked worktree is left alone, so an existing lock keeps its
        /// original reason.
        /// </summary>
        internal async Task LockAsync(string worktreePath,string reason,CancellationToken cancellationToken=default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(reason);
            (GitRepositoryReader.GitLayout layout,IDisposable operation)=await EnterWorktreeAsync(worktreePath,cancellationToken).ConfigureAwait(false);
            using(operation)
            {
                // The lock state comes from Git's own worktree list, read under the gate.
                GitWorktreeEntry entry=await ListedAsync(layout,cancellationToken).ConfigureAwait(false);
                if(entry.Locked)
                {
                    return;
                }
                GitOperationChecks.Check(
                    await git.RunAsync(layout.WorktreePath,new[]{"worktree","lock","--reason",reason,"--",layout.WorktreePath},cancellationToken).ConfigureAwait(false),
                    "lock worktree"
                );
            }
        }
        /// <summary>
        /// Idempotent counterpart of LockAsync: a worktree that is not locked returns without
        /// running Git.
        /// </summary>
        internal async Task UnlockAsync(string worktreePath,CancellationToken cancellationToken=default)
        {
            (GitRepositoryReader.GitLayout layout,IDisposable operation)=await EnterWorktreeAsync(worktreePath,cancellationToken).ConfigureAwait(false);
            using(operation)
            {
                GitWorktreeEntry entry=await ListedAsync(layout,cancellationToken).ConfigureAwait(false);
                if(!entry.Locked)
                {
                    return;
                }
                GitOperationChecks.Check(
                    await git.RunAsync(layout.WorktreePath,new[]{"worktree","unlock","--",layout.WorktreePath},cancellationToken).ConfigureAwait(false),
                    "unlock worktree"
                );
            }
        }
        /// <summary>
        /// Finds the worktree in the repository's list instead of locating it from its own folder.
        /// An entry that is not listed or not locked returns without running Git.
        /// </summary>
        internal async Task UnlockRecordAsync(
            string repositoryPath,
            string worktreePath,
            CancellationToken cancellationToken=default
        )
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
            if(!Path.IsPathFullyQualified(worktreePath))
            {
                throw new ArgumentException("A worktree needs an exact absolute path.",nameof(worktreePath));
            }
            GitRepositoryReader.GitLayout repository=await reader.LocateAsync(repositoryPath,cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The source repository is unavailable.");
            await paths.RequireWriteAsync(new[]{repository.CommonDirectory},cancellationToken).ConfigureAwait(false);
            using IDisposable operation=await locks.EnterAsync(repository.CommonDirectory,cancellationToken).ConfigureAwait(false);
            IReadOnlyList<GitWorktreeEntry> entries=GitWorktreeList.Parse(
                await reader.ReadAsync(repository.WorktreePath,new[]{"worktree","list","--porcelain"},cancellationToken).ConfigureAwait(false)
            );
            string wanted=paths.Resolve(worktreePath);
            // Both sides are resolved by the path policy, so differently written paths to the same
            // location still match.
            GitWorktreeEntry? entry=entries.FirstOrDefault(entry=>paths.Resolve(entry.Path)==wanted);
            if(entry is null || !entry.Locked)
            {
                return;
            }
            // Passes the path exactly as Git listed it, not as the caller wrote it.
            GitOperationChecks.Check(
                await git.RunAsync(repository.WorktreePath,new[]{"worktree","unlock","--",entry.Path},cancellationToken).ConfigureAwait(false),
                "unlock worktree record"
            );
        }
        /// <summary>
        /// Prune runs under the gate after a write check on the common directory.
        /// </summary>
        internal async Task PruneAsync(string repositoryPath,CancellationToken cancellationToken=default)
        {
            GitRepositoryReader.GitLayout repository=await reader.LocateAsync(repositoryPath,cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The source repository is unavailable.");
            await paths.RequireWriteAsync(new[]{repository.CommonDirectory},cancellationToken).ConfigureAwait(false);
            using IDisposable operation=await locks.EnterAsync(repository.CommonDirectory,cancellationToken).ConfigureAwait(false);
            GitOperationChecks.Check(await git.RunAsync(repository.WorktreePath,new[]{"worktree","prune"},cancellationToken).ConfigureAwait(false),"prune worktrees");
        }
        /// <summary>
        /// Attaches a worktree for a branch name in one of three ways: the existing local branch, a
        /// new branch from origin's tracking ref, or a new branch from BaseRef. The returned source
        /// says which one was used.
        /// </summary>
        internal async Task<GitWorktreeAttachResult> AttachAsync(GitWorktreeAttachRequest request,CancellationToken cancellationToken=default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentException.ThrowIfNullOrWhiteSpace(request.WorktreePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(request.BaseRef);
            if(!Path.IsPathFullyQualified(request.WorktreePath))
            {
                throw new ArgumentException("A worktree needs an exact absolute path.",nameof(request));
            }
            ValidateBranchName(request.BranchName);
            GitRepositoryReader.GitLayout repository=await reader.LocateAsync(request.RepositoryPath,cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The source repository is unavailable.");
            string destination=paths.Resolve(request.WorktreePath);
            await paths.RequireWriteAsync(new[]{repository.CommonDirectory,destination},cancellationToken).ConfigureAwait(false);
            using IDisposable operation=await locks.EnterAsync(repository.CommonDirectory,cancellationToken).ConfigureAwait(false);
            // Checked inside the gate, as in the creation methods.
            if(GitPathChecks.NamedPathExists(request.WorktreePath))
            {
                throw new IOException("The requested worktree destination already exists.");
            }
            string branchRef="refs/heads/"+request.BranchName;
            // Validated before the ref lookups, so a malformed name fails here and not inside
            // show-ref.
            GitOperationChecks.Check(await git.RunAsync(repository.WorktreePath,new[]{"check-ref-format",branchRef},cancellationToken).ConfigureAwait(false),"validate branch name");
            GitWorktreeAttachSource source;
            // Reattach the caller's branch when one exists. Git rejects a
            // second checkout of a branch already attached elsewhere.
            if(await RefExistsAsync(repository,branchRef,cancellationToken).ConfigureAwait(false))
            {
                source=GitWorktreeAttachSource.LocalBranch;
                GitOperationChecks.Check(
                    await git.RunAsync(
                        repository.WorktreePath,
                        new[]{"worktree","add","--no-guess-remote","--",destination,request.BranchName},
                        cancellationToken
                    ).ConfigureAwait(false),
                    "attach worktree"
                );
            }
            else
            {
                // Otherwise branch from the local origin tracking ref when it
                // exists, else from the base ref.  Nothing is fetched.
                string remoteRef="refs/remotes/origin/"+request.BranchName;
                bool fromRemote=await RefExistsAsync(repository,remoteRef,cancellationToken).ConfigureAwait(false);
                source=fromRemote ? GitWorktreeAttachSource.RemoteBranch : GitWorktreeAttachSource.NewBranch;
                // Resolved to a commit first, so the new branch starts at a fixed object.
                // --no-track also avoids upstream setup when the start is a remote-tracking ref.
                string baseCommit=await reader.ResolveCommitAsync(
                    repository.WorktreePath,
                    fromRemote?remoteRef:request.BaseRef,
                    cancellationToken
                ).ConfigureAwait(false);
                GitOperationChecks.Check(
                    await git.RunAsync(
                        repository.WorktreePath,
                        new[]{"worktree","add","--no-track","-b",request.BranchName,"--",destination,baseCommit},
                        cancellationToken
                    ).ConfigureAwait(false),
                    "create worktree"
                );
            }
            GitRepositorySnapshot created=await reader.InspectAsync(destination,cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("Git did not leave a readable worktree; no automatic cleanup was attempted.");
            // A non-null HeadCommit is also required, because the snapshot records it as the
            // worktree's base.
            if(created.CommonDirectory!=repository.CommonDirectory || created.BranchRef!=branchRef || created.HeadCommit is null)
            {
                throw new IOException("The attached worktree identity changed; no automatic cleanup was attempted.");
            }
            return new GitWorktreeAttachResult(
                new GitWorktreeSnapshot(created.CommonDirectory,created.WorktreePath,branchRef,created.HeadCommit),
                source
            );
        }
        /// <summary>
        /// Shared entry for methods that act on an existing worktree. It validates the path,
        /// locates the worktree and checks write on the common directory, then returns the entered
        /// gate, which the caller owns and must dispose. If a step before entering throws, no gate
        /// is held.
        /// </summary>
        private async Task<(GitRepositoryReader.GitLayout Layout,IDisposable Operation)> EnterWorktreeAsync(string worktreePath,CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(worktreePath);
            if(!Path.IsPathFullyQualified(worktreePath))
            {
                throw new ArgumentException("A worktree needs an exact absolute path.",nameof(worktreePath));
            }
            GitRepositoryReader.GitLayout layout=await reader.LocateAsync(worktreePath,cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The worktree is unavailable.");
            await paths.RequireWriteAsync(new[]{layout.CommonDirectory},cancellationToken).ConfigureAwait(false);
            return (layout,await locks.EnterAsync(layout.CommonDirectory,cancellationToken).ConfigureAwait(false));
        }
        /// <summary>
        /// Returns this worktree's entry from Git's list, matched by resolved path. It throws if
        /// Git does not list it.
        /// </summary>
        private async Task<GitWorktreeEntry> ListedAsync(GitRepositoryReader.GitLayout layout,CancellationToken cancellationToken)
        {
            IReadOnlyList<GitWorktreeEntry> entries=GitWorktreeList.Parse(
                await reader.ReadAsync(layout.WorktreePath,new[]{"worktree","list","--porcelain"},cancellationToken).ConfigureAwait(false)
            );
            return entries.FirstOrDefault(entry=>paths.Resolve(entry.Path)==layout.WorktreePath)
                ?? throw new IOException("Git does not list the worktree.");
        }
        /// <summary>
        /// show-ref --verify --quiet exits 0 when the ref exists and 1 when it does not; these map
        /// to true and false. Any other code, negative ones included, goes to Check, and false is
        /// returned only if Check does not throw.
        /// </summary>
        private async Task<bool> RefExistsAsync(GitRepositoryReader.GitLayout repository,string fullRef,CancellationToken cancellationToken)
        {
            GitRunResult result=await git.RunAsync(
                repository.WorktreePath,
                new[]{"show-ref","--verify","--quiet",fullRef},
                cancellationToken
            ).ConfigureAwait(false);
            if(result.Exit.ExitCode is >=0 and <=1)
            {
                return result.Exit.ExitCode==0;
            }
            GitOperationChecks.Check(result,"check a ref");
            return false;
        }
        /// <summary>
        /// Reserves a branch name and base commit under the gate. The gate is released on return,
        /// so the result is a snapshot that CreatePreparedAsync verifies again.
        /// </summary>
        internal async Task<PreparedGitWorktree> PrepareAsync(string repositoryPath,string sourceRef,string branchName,CancellationToken cancellationToken=default)
        {
            ValidateBranchName(branchName);
            ArgumentException.ThrowIfNullOrWhiteSpace(sourceRef);
            GitRepositoryReader.GitLayout current=await reader.LocateAsync(repositoryPath,cancellationToken).ConfigureAwait(false)
                ?? throw new DirectoryNotFoundException("The source repository is unavailable.");
            await paths.RequireWriteAsync(new[]{current.CommonDirectory},cancellationToken).ConfigureAwait(false);
            using IDisposable operation=await locks.EnterAsync(current.CommonDirectory,cancellationToken).ConfigureAwait(false);
            return await PrepareUnderLockAsync(current,sourceRef,branchName,cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// In a repository with no commits, the source ref is never resolved and BaseCommit is
        /// null, which later selects an orphan worktree. The branch check comes first, so an
        /// existing name fails before resolution.
        /// </summary>
        private async Task<PreparedGitWorktree> PrepareUnderLockAsync(GitRepositoryReader.GitLayout current,string sourceRef,string branchName,CancellationToken cancellationToken)
        {
            bool hasCommits=await reader.HasCommitsAsync(current.WorktreePath,cancellationToken).ConfigureAwait(false);
            await CheckNewBranchAsync(current,branchName,cancellationToken).ConfigureAwait(false);
            string? baseCommit=hasCommits
                ? await reader.ResolveCommitAsync(current.WorktreePath,sourceRef,cancellationToken).ConfigureAwait(false)
                : null;
            return new PreparedGitWorktree(current.WorktreePath,current.CommonDirectory,sourceRef,baseCommit,branchName);
        }
        /// <summary>
        /// Exit 0 means the branch exists and throws IOException. Exit 1 means it is free. Any
        /// other result goes to Check.
        /// </summary>
        private async Task CheckNewBranchAsync(GitRepositoryReader.GitLayout repository,string branchName,CancellationToken cancellationToken)
        {
            string branchRef="refs/heads/"+branchName;
            GitOperationChecks.Check(await git.RunAsync(repository.WorktreePath,new[]{"check-ref-format",branchRef},cancellationToken).ConfigureAwait(false),"validate branch name");
            GitRunResult existing=await git.RunAsync(repository.WorktreePath,new[]{"show-ref","--verify","--quiet",branchRef},cancellationToken).ConfigureAwait(false);
            if(existing.Exit.ExitCode==0)
            {
                throw new IOException("The requested branch already exists.");
            }
            if(existing.Exit.ExitCode!=1)
            {
                GitOperationChecks.Check(existing,"check branch availability");
            }
        }
        /// <summary>
        /// Rejects names Git could read as an option, such as "-f", and full refs such as
        /// "refs/heads/x", which would become "refs/heads/refs/heads/x" once the prefix is added.
        /// </summary>
        private static void ValidateBranchName(string branchName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(branchName);
            if(branchName.StartsWith("-",StringComparison.Ordinal)
                || branchName.StartsWith("refs/",StringComparison.Ordinal)
            )
            {
                throw new ArgumentException("Supply a new branch name, not an option or full ref.",nameof(branchName));
            }
        }
    }
}
