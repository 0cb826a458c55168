using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Plugin;
using Taldenix.Common.Git;
using Taldenix.Common.Workspaces;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Coordinates the transport-neutral projects, sessions, and prompt queues.</summary>
public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
	/// <summary>Waits for file scopes, execution control, mutations, and scheduling to quiesce without terminating mutable sessions.</summary>
	internal async Task<WorkSuspension> SuspendWorkAsync(CancellationToken cancellationToken = default)
	{
		// Cancellation is honoured only before anything is suspended, so an early cancel leaves no
		// command suspension to release.
		cancellationToken.ThrowIfCancellationRequested();
		var commands = SuspendCommands();
		SchedulingSuspension scheduling;
		try
		{
			// Every open execution's workspace preparation is fenced before scheduling stops, so
			// no preparation is still running once the wake fence is in place.
			await Task.WhenAll(executions.Controls()
					.Select(pair => FenceSessionWorkspacePreparationAsync(pair.Key)))
				.ConfigureAwait(false);
			scheduling = await SuspendSchedulingAsync(cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// Until the WorkSuspension exists, the command suspension has no owner. It is released
			// here so that a failed fence or scheduling suspension does not leave commands
			// blocked.
			commands.Dispose();
			throw;
		}
		// From here on, PrepareWorkSuspensionAsync owns both suspensions and releases them itself
		// if preparation fails.
		return await PrepareWorkSuspensionAsync(commands, scheduling, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Loads suspended state into exclusive candidate storage during startup. The service publishes the
	/// manager only after the cutover proves successful; failure discards the replacement before start.
	/// </summary>
	internal async Task<WorkSuspension> LoadSuspendedAsync(
		CancellationToken cancellationToken = default)
	{
		lock (roster.Gate)
		{
			// Only a manager that has loaded nothing, opened no execution, recovered no queue, is
			// not observing and is not already a candidate may load suspended state. Loading into
			// a live manager would mix two sets of sessions.
			if (roster.Projects.Count != 0 || roster.Sessions.Count != 0 ||
			    executions.AnyOpen || lifetime.QueuesRecovered || observations.ObservingWindow ||
			    lifetime.Candidate)
			{
				throw new InvalidOperationException(
					"Suspended startup requires a fresh unpublished manager.");
			}
			// The status and the candidate flag are set under the roster gate, so a second
			// concurrent call finds Candidate set and throws.
			managerStatus = SessionManagerStatus.Initializing;
			lifetime.BeginCandidate();
		}
		SchedulingSuspension? scheduling = null;
		try
		{
			// Scheduling is suspended before LoadAsync, so nothing loaded can be woken and run
			// before the suspension is in place.
			scheduling = await SuspendSchedulingAsync(cancellationToken).ConfigureAwait(false);
			await LoadAsync(cancellationToken).ConfigureAwait(false);
			// Commands are suspended only after loading, because LoadAsync itself runs with
			// commands still open.
			var commands = SuspendCommands();
			return await PrepareWorkSuspensionAsync(commands, scheduling, cancellationToken, true)
				.ConfigureAwait(false);
		}
		catch
		{
			// A failed load discards the whole replacement before the scheduling fence is
			// released. Nothing half-loaded is then left to be scheduled.
			await DiscardReplacementAsync().ConfigureAwait(false);
			// The scheduling suspension is null when SuspendSchedulingAsync itself failed, and
			// then there is nothing to release.
			if (scheduling is not null) await scheduling.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// Enters execution suspension and performs its full file-scope preflight. Any timeout,
	/// cancellation, or scope failure releases both the execution control and the wake fence.
	/// </summary>
	private async Task<WorkSuspension> PrepareWorkSuspensionAsync(
		CommandSuspension commands, SchedulingSuspension scheduling, CancellationToken cancellationToken,
		bool discardOnFailure = false)
	{
		// The suspension takes ownership of both the commands and the scheduling fence, so one
		// DisposeAsync releases both.
		var suspension = new WorkSuspension(this, commands, scheduling);
		try
		{
			await suspension.PrepareAsync(cancellationToken).ConfigureAwait(false);
			return suspension;
		}
		catch
		{
			// Only the startup path discards the replacement. A running manager keeps its sessions
			// and just leaves suspension.
			if (discardOnFailure) await DiscardReplacementAsync().ConfigureAwait(false);
			await suspension.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>Creates a named workspace in the session's workspace folder.</summary>
	public async Task<SessionWorktree> CreateSessionWorkspaceAsync(
		Guid sessionId, string branch, string? sourceRef = null,
		CancellationToken cancellationToken = default)
	{
		// The command scope is entered before argument checks, so even a rejected call is counted
		// as a command.
		using var command = BeginCommand(false);
		ArgumentException.ThrowIfNullOrWhiteSpace(branch);
		var (record, _) = WorktreeSession(sessionId);
		if (record.Mode == PermissionMode.ReadOnly) throw new UnauthorizedAccessException(
			"A Read only session cannot create a workspace.");
		if (git is null) throw new InvalidOperationException("Workspace creation is not configured.");
		lock (roster.Gate)
		{
			// Only one preparation per session may run at a time. A second create while the first
			// is pending fails instead of racing it.
			if (pendingWorkspaces.Contains(sessionId)) throw new InvalidOperationException(
				"This session's workspace is still being prepared.");
		}
		return await PrepareSessionWorkspaceAsync(sessionId, branch, sourceRef, inTurn: true, cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>Grants a repository writable and makes a worktree checkout of it.</summary>
	public async Task<SessionWorktree> CreateSessionWorktreeAsync(
		Guid sessionId, string branch, string? repository = null, string? sourceRef = null,
		CancellationToken cancellationToken = default)
	{
		using var command = BeginCommand(false);
		ArgumentException.ThrowIfNullOrWhiteSpace(branch);
		var (record, project) = WorktreeSession(sessionId);
		if (record.Mode == PermissionMode.ReadOnly)
			throw new UnauthorizedAccessException("A Read only session cannot create a worktree.");
		var coreGit = git ?? throw new InvalidOperationException("Worktree creation is not configured.");
		// settings is assumed to be present whenever git is configured.
		var root = await settings!.ReadWorktreesRootAsync(cancellationToken).ConfigureAwait(false);
		var folder = WorkspaceFolder(root, EffectivePrimary(record, project)) ?? throw new InvalidOperationException(
			"This session works in no workspace folder. Create a workspace first.");
		// A workspace folder with no repository as its primary gives no default source, so the
		// caller must name one.
		if (repository is null && RepositoryRoot(EffectivePrimary(record, project)) is null)
			throw new ArgumentException("This session works in a workspace folder. Name the repository to make a worktree of.",
				nameof(repository));
		var target = new HostScopeTarget(HostScopeKind.Session, record.Id);
		// The sandbox's own file scope decides reach, so the grant that will be written cannot
		// widen what is accepted here.
		var files = await (await FileScopeAsync(target, cancellationToken).ConfigureAwait(false))
			.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
		bool Reaches(string path) => files.Roots.Any(root => PathContainment.IsWithin(path, root.Path));
		// The path is resolved through links and its trailing separator is dropped, so containment
		// tests compare real paths.
		var start = Path.TrimEndingDirectorySeparator(ToolPaths.Real(repository ?? EffectivePrimary(record, project)));
		if (!Reaches(start)) throw new UnauthorizedAccessException(
			start + " is outside this session's folders, so its sandbox cannot reach it.");
		// The repository root is checked again for reach because it can lie above the starting
		// path, outside the session's folders.
		var source = RepositoryRoot(start) ?? throw new NotAGitRepositoryException(start);
		if (!Reaches(source)) throw new UnauthorizedAccessException(
			"The repository " + source + " is outside this session's folders, so its sandbox cannot reach it.");
		// Slashes in the branch become dashes so the branch stays one folder name. For example,
		// repo "app" and branch "feat/x" give "app-feat-x".
		var destination = Path.Combine(folder, Path.GetFileName(source) + "-" + branch.Trim().Replace('/', '-'));
		if (GitPathChecks.NamedPathExists(destination)) throw new ArgumentException(
			"The folder " + destination + " already exists. Select it by its path to return to it.", nameof(branch));
		// The destination is granted before git writes it, because the provisioning git only
		// reaches folders already in the grant.
		var revision = await GrantAsync(record, [destination]).ConfigureAwait(false);
		try
		{
			await using var provisioning = await ProvisioningGitAsync(target, coreGit, folder, [destination], [source], hostOperation: false, cancellationToken)
				.ConfigureAwait(false);
			await provisioning.Git.CreateWorktreeAsync(
				target, new GitWorktreeRequest(source, destination, sourceRef ?? "HEAD", branch.Trim()), cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// On any failure the grant is put back to the revision captured before GrantAsync,
			// withdrawing the destination again.
			await RestoreAsync(record, revision).ConfigureAwait(false);
			throw;
		}
		// The session claims the workspace folder only after the checkout succeeded, so a failed
		// create never leaves a claim.
		await UpdateWorkspaceAsync(record, revision, [destination], primary: null, provisioning: false,
			prompt: null, claim: folder).ConfigureAwait(false);
		// Moves is false because this adds a worktree beside the current one rather than switching
		// the session to it.
		return new SessionWorktree(destination, branch.Trim(), source) { Moves = false };
	}

	/// <summary>The workspace folder `primary` lies in: the child of `root` that contains it. Null when there is none, or when that child is itself a git checkout.</summary>
	internal static string? WorkspaceFolder(string root, string primary)
	{
		var real = Path.TrimEndingDirectorySeparator(ToolPaths.Real(primary));
		var realRoot = Path.TrimEndingDirectorySeparator(ToolPaths.Real(root));
		// The root itself is not a workspace folder, and neither is anything outside it.
		if (!PathContainment.IsWithin(real, realRoot) || real == realRoot) return null;
		// Only the first segment under the root counts. For example, root/ws1/app/src gives
		// root/ws1.
		var child = Path.GetRelativePath(realRoot, real).Split(Path.DirectorySeparatorChar)[0];
		var candidate = Path.Combine(realRoot, child);
		//A child of the tree holding a .git is a worktree of something, never a folder of worktrees.
		return Directory.Exists(candidate) && !Path.Exists(Path.Combine(candidate, ".git")) ? candidate : null;
	}

	/// <summary>
	/// Builds the workspace folder while the session's own workspace reference is still withheld.
	/// The folder and its branches exist on disk before anything names them, so one that is abandoned midway leaves files but not a claim that could destroy them.
	/// </summary>
	private async Task<WorkspaceBuild> ProvisionWorkspaceAsync(
		StoredSession record, Project project, string branch, string? sourceRef, bool inTurn,
		CancellationToken cancellationToken)
	{
		var coreGit = git ?? throw new InvalidOperationException("Workspace creation is not configured.");
		// The configured repositories are read against the project's directories. When none are
		// configured, the project's working directory must itself be a repository.
		var entries = WorkspaceRepositories.Read(await settings!.ReadWorkspaceRepositoriesAsync(project.Id,
				cancellationToken).ConfigureAwait(false),
			project.Directories);
		if (entries.Count == 0)
		{
			var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project.WorkingDirectory));
			if (RepositoryRoot(directory) is null) throw new NotAGitRepositoryException(directory);
			// The fallback entry uses the working directory as both its folder path and its entry
			// path, starts from HEAD, and has no remote.
			entries = [new WorkspaceRepository(directory, directory, "HEAD", null)];
		}
		return await BuildWorkspaceAsync(entries, sourceRef, branch.Trim(), record, inTurn, coreGit,
			cancellationToken).ConfigureAwait(false);
	}

	/// <summary>The name a skipped checkout is reported under: its folder name, or its entry when it has none.</summary>
	private static string? SkippedName(WorkspaceRepository entry)
	{
		var folder = entry.FolderName;
		// An empty folder name counts as no folder name.
		return folder is { Length: > 0 } ? folder : entry.Entry;
	}

	/// <summary>
	/// Selects a session's workspace folder: the folder becomes the session's primary directory and
	/// joins its grant, and the session's own directories stay.
	/// </summary>
	public async Task<SessionWorktree> SelectSessionWorktreeAsync(
		Guid sessionId, string path, CancellationToken cancellationToken = default)
	{
		using var command = BeginCommand(false);
		//A malformed path is a caller error; the rest is the host's account of a folder it cannot use.
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		var (record, project) = WorktreeSession(sessionId);
		if (record.Mode == PermissionMode.ReadOnly)
			throw new UnauthorizedAccessException("A Read only session cannot change its workspace.");
		var coreGit = git ?? throw new InvalidOperationException("Workspace selection is not configured.");
		//Naming one of a repository's own folders switches to the workspace that holds it.
		var members = await InspectWorktreesAsync(coreGit, record, project, path, cancellationToken)
			.ConfigureAwait(false);
		var folder = Path.TrimEndingDirectorySeparator(ToolPaths.Real(path));
		//Only a genuine move is a spend: reselecting the live workspace returns without an edit.
		if (EffectivePrimary(record, project) != folder)
			await UpdateWorkspaceAsync(record, record.Revision, [folder], primary: folder, provisioning: false,
				prompt: null).ConfigureAwait(false);
		var first = members.Members[0].Worktree;
		return new SessionWorktree(folder, first.Branch, first.Repository)
		{
			Worktrees = [.. members.Members.Select(member => member.Worktree)],
		};
	}
	/// <summary>Assembles each reachable checkout's server-side standing.</summary>
	public async Task<SessionRepairOutcome> RepairSessionWorkspaceAsync(
		Guid sessionId, string path, CancellationToken cancellationToken = default)
	{
		using var command = BeginCommand(false);
		// Expected failures become an outcome carrying the message and its classification rather
		// than an exception. Any other exception type still propagates.
		try
		{
			return await RepairWorkspaceAsync(sessionId, path, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
			or UnauthorizedAccessException or KeyNotFoundException or IOException)
		{
			return new SessionRepairOutcome(null, [], [], null, [], [], exception.Message,
				WorkspaceFailureOf(exception));
		}
	}

	/// <summary>Removes whatever of the session's workspace `folder` remains, after which it holds nothing git knows about.</summary>
	internal async Task<SessionWorktree> RemoveWorkspaceAsync(
		StoredSession record, Project project, string path, CancellationToken cancellationToken)
	{
		var coreGit = git ?? throw new InvalidOperationException("Workspace removal is not configured.");
		var members = await InspectWorktreesAsync(coreGit, record, project, path, cancellationToken)
			.ConfigureAwait(false);
		// Members[0] is read without a count check, so a path that holds no members throws here.
		var member = members.Members[0].Worktree;
		var target = Target(record.Id);
		var files = await (await FileScopeAsync(target, cancellationToken).ConfigureAwait(false))
			.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
		var policy = await ProcessPolicyAsync(target, cancellationToken).ConfigureAwait(false);
		// The removal git writes only the workspace folder and the git data of its worktrees.
		await using var opened = await BindWorkspaceRemovalGitAsync(target, coreGit, files, policy,
			path, [.. members.Members.Select(entry => entry.Worktree.Path)], cancellationToken).ConfigureAwait(false);
		// The session's own claim does not block removal; another live session's does.
		await RemoveUnclaimedWorkspaceAsync(new WorkspaceRemoval(Path.TrimEndingDirectorySeparator(ToolPaths.Real(path)),
			target, opened.Git), [record.Id], cancellationToken).ConfigureAwait(false);
		return member;
	}

	/// <summary>Removes a reserved workspace once the queue confirms that no other session claims it.</summary>
	private async Task RemoveUnclaimedWorkspaceAsync(
		WorkspaceRemoval removal, IReadOnlyCollection<Guid> deleting, CancellationToken cancellationToken)
	{
		// RunContinuationsAsynchronously keeps the awaiting code from running inline on the
		// queue's thread.
		var claimCheck = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		Enqueue(async () =>
		{
			// The claim check runs on the queue, so it is ordered after pending session edits that
			// might add a claim.
			if (await IsWorkspaceClaimedAsync(removal.Path, deleting, cancellationToken).ConfigureAwait(false))
				throw new SessionWorkspaceBlockedException("The workspace is claimed by another session.");
		}, _ => { }, claimCheck);
		await claimCheck.Task.ConfigureAwait(false);
		// Removal runs only if the queued check completed, because a claimed workspace faults
		// claimCheck and the await above rethrows.
		await removal.Git.RemoveWorkspaceAsync(removal.Target, removal.Path,
			new WorkspaceActor(removal.Target.Id.ToString(), "workspace removal"), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Whether a live session outside `deleting` created a workspace inside or around `path`.</summary>
	private async Task<bool> IsWorkspaceClaimedAsync(
		string path, IReadOnlyCollection<Guid> deleting, CancellationToken cancellationToken = default) =>
		(await store.ListAllSessionsAsync(cancellationToken).ConfigureAwait(false)).Any(session =>
			!session.Archived && !deleting.Contains(session.Id) && session.CreatedWorkspaces.Any(claim =>
				PathContainment.IsWithin(ToolPaths.Real(claim), path) ||
				PathContainment.IsWithin(path, ToolPaths.Real(claim))));

	/// <summary>The owner's working directory and the worktrees of its mapped repositories (.35).</summary>
	public Task<OwnerWorkspaceSnapshot> ReadWorkspaceAsync(
		ConversationOwner owner, CancellationToken cancellationToken = default) =>
		OwnerWorkspaceAsync(owner, cancellationToken);

	/// <summary>Resolves the project whose folders an owner's conversation works in.</summary>
	private Project OwnerProject(ConversationOwner owner)
	{
		lock (roster.Gate)
		{
			var id = roster.Sessions.GetValueOrDefault(owner.Id)?.ProjectId;
			return (id is null ? null : LiveProject(id.Value))
				?? throw new KeyNotFoundException("The conversation's project is not available.");
		}
	}

	/// <summary>
	/// Runs git reads through a lane bound to the session's own policy whose files are the readable
	/// folders the session reaches, read-only, and their git data.
	/// </summary>
	private async Task<OwnerGitReads> OwnerGitReadsAsync(HostScopeTarget target, ICoreGit coreGit,
		IReadOnlyList<string> readable, CancellationToken cancellationToken)
	{
		var files = await (await FileScopeAsync(target, cancellationToken).ConfigureAwait(false))
			.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
		var policy = await ProcessPolicyAsync(target, cancellationToken).ConfigureAwait(false);
		FileScopeSnapshot reads = files with
		{
			Roots = [.. readable.Where(path => files.Roots.Any(root => PathContainment.IsWithin(path, root.Path)))
				.Select(path => new FileRoot(path, false) { ReadOnly = true }), .. FolderGrants.GitData(files.Roots, readable)]
		};
		var retirement = await settings.ReadPluginRetirementTimeoutAsync(cancellationToken).ConfigureAwait(false);
		var id = Guid.NewGuid();
		var grant = policies.Writer.GrantOperation(target, id, new HostScopeAuthorityValue(reads, policy));
		var processes = new AgentRunProcesses(processProvider, new ConversationOwner(target.Id), target, id, policy, [], retirement);
		var scope = fileScopes.Create(() => reads, _ => Task.FromResult(policy));
		return new OwnerGitReads(processes, scope, grant, coreGit.Bind(processes, scope, target));
	}

	/// <summary>
	/// Reads the target worktree and, when it is one of the session's own worktrees, every sibling
	/// checkout of the shared repository, so a switch can point at one.
	/// </summary>
	private async Task<(bool Workspace, List<(SessionWorktree Worktree, GitRepositorySnapshot Snapshot)> Members)> InspectWorktreesAsync(
		ICoreGit coreGit, StoredSession record, Project project, string path, CancellationToken cancellationToken)
	{
		var target = new HostScopeTarget(HostScopeKind.Session, record.Id);
		var reads = await OwnerGitReadsAsync(target, coreGit,
			[path, .. project.Directories, .. record.Directories], cancellationToken).ConfigureAwait(false);
		try
		{
		var reader = reads.Reader;
		//Every folder the session is invited into: its project's own folders and the folders of its grant.
		//Only folders that still exist are read, and each repository they reach is recorded once.
		Dictionary<string, string> reached = new(StringComparer.Ordinal);
		foreach (var folder in project.Directories.Concat(record.Directories).Distinct(StringComparer.Ordinal)
			.Where(System.IO.Directory.Exists))
		{
			var anchor = await InspectAsync(reader, target, folder, cancellationToken).ConfigureAwait(false);
			// The first folder reaching each common directory is kept and becomes the worktree's
			// reported source.
			if (anchor is not null) reached.TryAdd(anchor.CommonDirectory, folder);
		}
		List<(SessionWorktree Worktree, GitRepositorySnapshot Snapshot)> members = [];
		var single = await InspectAsync(reader, target, path, cancellationToken).ConfigureAwait(false);
		//A folder that is not itself a worktree is read as a workspace folder: its worktrees are the members.
		string[] children;
		if (single is null)
		{
			var discovered = await reader.InspectWorkspaceAsync(target, path,
				[], cancellationToken).ConfigureAwait(false);
			children = [.. discovered.OtherWorktrees];
			if (discovered.Strays.Count > 0 && notifier is not null) await notifier.NotifyAsync(new ToastNotification(
				"Extra workspace items", path + " also holds: " + string.Join(", ", discovered.Strays) +
				". Repair the workspace to move them aside."), cancellationToken).ConfigureAwait(false);
		}
		else
			children = [path];
		// An empty workspace folder is an argument error, not an empty result.
		if (children.Length == 0) throw new ArgumentException(path +
			" is neither a git worktree nor a workspace folder of worktrees.", nameof(path));
		foreach (var folder in children)
		{
			var snapshot = folder == path ? single : await InspectAsync(reader, target, folder,
				cancellationToken).ConfigureAwait(false);
			var checkout = snapshot ?? throw new ArgumentException(folder +
				" in the workspace folder " + path + " is not a registered git worktree.", nameof(path));
			//Only the folder a worktree was made at is selectable; a path inside it names a directory the switch would strand.
			if (checkout.WorktreePath != ToolPaths.Real(folder)) throw new ArgumentException(folder +
				" lies inside the worktree " + checkout.WorktreePath +
				". Give the worktree's own folder.", nameof(path));
			//The worktree's common directory is the repository it reaches; it must be one the session's folders reach.
			if (!reached.TryGetValue(checkout.CommonDirectory, out var source)) throw new UnauthorizedAccessException(
				folder + " is a worktree of a repository this session does not reach.");
			members.Add((new SessionWorktree(folder, BranchName(checkout), source), checkout));
		}
		return (single is not null, members);
		}
		finally
		{
			// A scoped dispatcher is disposed even when inspection throws.
			if (reads is not null) await reads.DisposeAsync();
		}
	}

	/// <summary>Finds a loaded session and its live project.</summary>
	private (StoredSession, Project) WorktreeSession(Guid sessionId)
	{
		lock (roster.Gate)
		{
			if (!roster.Sessions.TryGetValue(sessionId, out var record))
				throw new KeyNotFoundException("The session does not exist.");
			// Archived projects count as unavailable, even though the session itself is still
			// loaded.
			var project = roster.Projects.FirstOrDefault(candidate =>
				candidate.Id == record.ProjectId && !candidate.Archived)
				?? throw new InvalidOperationException("The session's project is not available.");
			return (record, project);
		}
	}

	/// <summary>Reserves a grant's extra folders before git runs there, writing only the folders it does not already cover.</summary>
	private async Task<long> GrantAsync(
		StoredSession record, IReadOnlyList<string> folders)
	{
		// The stored snapshot is preferred over the in-memory record so that coverage reflects
		// what was last persisted.
		var snapshot = await store.ReadSessionAsync(record.Id, CancellationToken.None).ConfigureAwait(false);
		var existing = snapshot?.Directories ?? record.Directories;
		var uncovered = folders.Where(folder => !existing.Contains(folder,
			StringComparer.Ordinal)).ToArray();
		// When nothing new is needed, no edit is written and the current revision is returned for
		// a later restore.
		if (uncovered.Length == 0) return snapshot?.Revision ?? record.Revision;
		var current = WorktreeSession(record.Id).Item1;
		var revision = snapshot?.Revision ?? current.Revision;
		await UpdateWorkspaceAsync(current, revision,
			[.. current.Directories.Concat(uncovered)],
			primary: null, provisioning: true, prompt: null).ConfigureAwait(false);
		// The revision is read after the edit, so RestoreAsync rewinds this grant with the
		// matching revision.
		return WorktreeSession(record.Id).Item1.Revision;
	}
	/// <summary>Puts back the permission record a failed provisioning left behind, erasing what it granted.</summary>
	private async Task RestoreAsync(StoredSession record, long revision)
	{
		// The policy is rewritten from the record's mode, directories and primary directory at the
		// given revision. This drops folders that were granted after the record was taken.
		// It goes the way of the grant it undoes, so a session whose workspace is still being
		// prepared can be restored too.
		await SaveSessionEditAsync(record.Id, new SessionConfigurationEdit(Mode: record.Mode, Grants: record.Directories,
			HasPrimary: true, Primary: record.PrimaryDirectory), CancellationToken.None, revision,
			prepareIdle: false).ConfigureAwait(false);
	}

	/// <summary>Applies a workspace folder's effects to the session in one committed edit.</summary>
	private async Task UpdateWorkspaceAsync(
		StoredSession record, long revision, IReadOnlyList<string> folders, string? primary,
		bool provisioning, string? prompt, IReadOnlyList<string>? withdrawn = null,
		string? claim = null)
	{
		//A provisioning edit rebases onto the session's current record and revision.
		if (provisioning)
		{
			// The caller's record may be stale after earlier edits, so the live record and its
			// revision are used instead.
			record = WorktreeSession(record.Id).Item1;
			revision = record.Revision;
		}
		//A withdrawn folder leaves the grant.
		var kept = record.Directories.Where(directory => withdrawn is null ||
			!withdrawn.Contains(directory, StringComparer.Ordinal)).ToArray();
		// Kept directories come first and new folders are appended once each, by ordinal
		// comparison.
		var edit = new SessionConfigurationEdit(null, false, null, record.Mode, null,
			kept.Concat(folders.Where(folder =>
				!kept.AsSpan().Contains(folder, StringComparer.Ordinal))).ToArray(),
			null, primary is not null, primary, false, null, claim, record.ReadDirectories);
		// The edit is saved without cancellation, so a grant is never half-written.
		await SaveSessionEditAsync(record.Id, edit, CancellationToken.None, revision,
			null, false, true, false, null, null, false).ConfigureAwait(false);
		if (prompt is not null)
		{
			var queued = await store.EnqueueFromApplicationAsync(new ConversationOwner(
				record.Id), prompt, CancellationToken.None).ConfigureAwait(false);
			ObserveQueue(queued);
		}
		// Raising immediately hands clients the revision of this edit before any later change
		// observation.
		ChangeScopeOwners(() => { });
		//A client needs the revision carried by this mutation, not the later change observation.
		Raise();
	}

}
