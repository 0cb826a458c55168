using System.Text.Json;
using Taldenix.Agent.Sdk;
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
		bool Reaches(string path) => files.IsWithin(path);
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
			await using var provisioning = await ProvisioningGitAsync(target, coreGit, folder, [destination], [source], createsSession: false, cancellationToken)
				.ConfigureAwait(false);
			await ((IGitAccess)provisioning.Git).CreateWorktreeAsync(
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
		return await BuildWorkspaceAsync(record, coreGit, branch.Trim(), sourceRef, entries, inTurn,
			cancellationToken).ConfigureAwait(false);
	}

	private async Task<WorkspaceBuild> BuildWorkspaceAsync(
		StoredSession record, ICoreGit coreGit, string branch, string? sourceRef,
		IReadOnlyList<WorkspaceRepository> entries, bool inTurn,
		CancellationToken cancellationToken)
	{
		// The grant is taken once and shared by both build attempts, so a fallback reuses it
		// instead of granting twice.
		var target = Target(record.Id);
		var directories = record.Directories;
		//The grant provisioning depends on must reach disk before any of it runs, so the provisioner inspects the live grant.
		var revision = await GrantAsync(record, directories).ConfigureAwait(false);
		async Task<MultiWorkspace?> Build(string reference, bool grantAdditions)
		{
			// Every build targets the folder worktree path of the first entry, which is where the
			// workspace folder will be created.
			await using var provisioning = await ProvisioningGitAsync(target, coreGit,
				coreGit.GetFolderWorktreePath(entries[0].FolderPath, branch)!, directories,
				[.. entries.Select(entry => entry.EntryPath)], createsSession: grantAdditions,
				cancellationToken).ConfigureAwait(false);
			var workspace = new GitMultiWorkspaceRequest
			{
				SourceEntryPath = entries[0].EntryPath,
				Branch = branch, SourceRef = reference, ShippedRepositories = [],
				Repositories = entries.Select(entry => new GitMultiWorkspaceItem(entry.EntryPath,
					entry.FolderPath, reference, entry.Remote)).ToList()
			}.Build();
			return await provisioning.Git.CreateWorkspaceAsync(target, workspace,
				cancellationToken).ConfigureAwait(false);
		}
		MultiWorkspace? result;
		try
		{
			//A named reference may no longer resolve; the remote head is used instead.
			ReferenceArgument.Validate(sourceRef);
			// No sourceRef means going straight to the remote-head build. Additions are granted
			// only on the first attempt.
			result = sourceRef is null ? null : await Build(sourceRef, grantAdditions: true).ConfigureAwait(false);
		}
		catch (InvalidRefException)
		{
			// An invalid or unresolvable reference is not an error here. It only makes the build
			// fall through to the remote head.
			result = null;
		}
		catch
		{
			// Any other failure restores the grant before rethrowing, so the session is not left
			// granted folders that no build used.
			await RestoreAsync(record, revision).ConfigureAwait(false);
			throw;
		}
		if (result is null)
		{
			try
			{
				result = await Build(GitMultiWorkspaceRequest.RemoteHeadReference, grantAdditions: false)
					.ConfigureAwait(false);
			}
			catch
			{
				await RestoreAsync(record, revision).ConfigureAwait(false);
				throw;
			}
		}
		// A null result from the fallback is passed on as it is.
		return new WorkspaceBuild(result!, revision);
	}

	/// <summary>The name a skipped checkout is reported under: its folder name, or its entry when it has none.</summary>
	private static string? SkippedName(WorkspaceRepository entry)
	{
		var folder = entry.FolderName;
		// An empty folder name counts as no folder name.
		return folder is { Length: > 0 } ? folder : entry.Entry;
	}
	private static string WithoutFinalPeriod(string message) =>
		message.EndsWith('.') ? message[..^1] : message;

	/// <summary>
	/// Selects a session's workspace folder and moves its whole grant to it: the
	/// previous folder leaves the grant, the new folder's worktrees join it, and the
	/// session's own directories stay.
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
		if (members.Members.Count == 0) throw new InvalidOperationException(
			"The folder " + path + " holds no workspace to return to. Create a workspace instead.");
		// The directory of the first member stands for the whole workspace folder.
		var folder = members.Members[0].Worktree.Directory;
		// The previous claim is looked up before the switch, because the commit changes
		// CurrentWorkspaceFolder.
		var previous = record.Workspaces.FirstOrDefault(claim =>
			WorkspaceRegistry.Equal(claim.Folder, record.CurrentWorkspaceFolder));
		string? notice = null;
		//Only a genuine move is a spend: reselecting the live workspace returns without rebuilding what is already checked out.
		if (!WorkspaceRegistry.Equal(folder, record.CurrentWorkspaceFolder))
		{
			try
			{
				await CommitWorkspaceAsync(record, project, folder, members,
					additions: false, cancellationToken).ConfigureAwait(false);
			}
			catch (SessionWorkspaceBlockedException)
			{
				// A blocked switch is rethrown with the state model's wording when there is one,
				// otherwise with a generic git message.
				throw new SessionWorkspaceBlockedException(
					WithoutFinalPeriod(await StateModelErrorAsync("git couldn't switch to " + folder) ?? "git couldn't switch"
						+ ": the checkout holds local commits or edits not on this session's branch, so git refused to overwrite them."));
			}
			var t = members.Members[0].Worktree;
			notice = "Switched to " + path.Trim() + " on branch " + t.Branch + " of " + t.Source;
		}
		else notice = "This session is already in " + members.Members[0].Worktree.Source +
			" on branch " + members.Members[0].Worktree.Branch + ", at its own worktree.";
		// The previous folder is released only when it neither contains nor lies within the new
		// one, so nested selections keep their shared grant.
		if (previous is not null && !WorkspaceRegistry.PathsReach(previous.Folder, folder))
			await ReleaseWorkspaceAsync(sessionId, previous.Folder).ConfigureAwait(false);
		return members.Members[0].Worktree;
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
			return await RepairWorkspaceFolderAsync(sessionId, path, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
			or UnauthorizedAccessException or KeyNotFoundException or IOException)
		{
			return new SessionRepairOutcome(null, [], [], null, [], [], exception.Message,
				WorkspaceFailureOf(exception));
		}
	}

	/// <summary>Repairs the intersection of individually recoverable checkouts in this session's authorized workspace tree.</summary>
	private async Task<SessionRepairOutcome> RepairWorkspaceFolderAsync(Guid sessionId, string path,
		CancellationToken cancellationToken)
	{
		var (record, project) = WorktreeSession(sessionId);
		if (record.Mode == PermissionMode.ReadOnly)
			throw new UnauthorizedAccessException("A Read only session cannot repair a workspace.");
		var coreGit = git ?? throw new InvalidOperationException("Workspace repair is not configured.");
		var members = await InspectWorktreesAsync(coreGit, record, project, path, cancellationToken)
			.ConfigureAwait(false);
		if (members.Members.Count == 0) throw new InvalidOperationException(
			path + " holds no git worktrees, so there is no workspace to repair.");
		var checkouts = members.Members.Select(member => member.Snapshot).ToArray();
		//A foreign checkout's folder reports cleanly from its own rules while the worktree lists it as a stray.
		var folder = members.Workspace ? members.Members[0].Worktree.Directory : Path.TrimEndingDirectorySeparator(ToolPaths.Real(path));
		var folderStrays = System.IO.Directory.Exists(folder)
			? GitWorkspaceProvisioner.FolderStrayNames(folder, checkouts.Select(checkout => checkout.WorktreePath))
			: [];
		// Strays inside the folder are about to be moved, so their claims are removed from each
		// checkout before planning.
		var doomed = folderStrays.Select(name => Path.Combine(folder, name)).ToArray();
		var repairable = checkouts.Select(checkout => checkout with
		{
			OtherWorkspaceClaims = checkout.OtherWorkspaceClaims.Except(doomed,
				StringComparer.Ordinal).ToArray()
		}).ToArray();
		//A read-only search still exposes grants from private metadata.  The mutation revalidates real containment below.
		var readable = (await FilesAsync(record).ConfigureAwait(false)).Search.Select(ToolPaths.Real).Where(directory => PathContainment.IsWithin(folder, directory))
			.Distinct(StringComparer.Ordinal).ToArray();
		var plan = GitCheckoutRepair.PlanAll(repairable, readable);
		// Only members the plan has not already served add paths. Removals add what they remove,
		// and the others add their residual items.
		var added = plan.Where(member => !member.AlreadyServed).SelectMany(member =>
			member.Remove ? member.Removed : member.Residual).ToArray();
		// Under ApprovedWrite, moving anything aside needs lockdown confirmation first. With
		// nothing to move, repair goes ahead.
		if (added.Length > 0 && record.Mode == PermissionMode.ApprovedWrite)
			throw new NeedsLockdownException(
				"Repairing this workspace also moves " + string.Join(", ", added) +
				" aside, so it is a lockdown-only operation. Confirm it first.");
		bool moves = added.Length > 0;
		List<SessionRepairMove> outcomeMoves = [];
		// The recovery folder name carries a UTC second timestamp. For example,
		// recovered-20250101T120000Z.
		var workspaceRoot = Path.Combine(Path.TrimEndingDirectorySeparator(ToolPaths.Real(folder)),
			"recovered-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ"));
		long revision = 0;
		//Pierce an outer lock before inspecting: the candidate exists, but only durable claims authorize writing it.
		await ApplyFirstRunProtectionAsync(record, cancellationToken).ConfigureAwait(false);
		if (moves)
		{
			// The folder and the recovery root are granted before any move, because the git and
			// file operations below need them in the grant.
			revision = await GrantForFirstRunAsync(record, [folder, workspaceRoot]).ConfigureAwait(false);
			try
			{
				// Protection is applied a second time after the grant, so claims for the newly
				// granted folders exist before the outermost claim is chosen.
				await ApplyFirstRunProtectionAsync(record, cancellationToken).ConfigureAwait(false);
				// The shortest claim that contains or lies within the folder is taken as the
				// outermost one. First throws if no claim overlaps.
				var outermost = record.ProtectedClaims.Where(claim => PathContainment.IsWithin(claim.Folder,
					folder) || PathContainment.IsWithin(folder, claim.Folder)).OrderBy(claim => claim.Folder.Length).First();
				foreach (var addedPath in added)
				{
					if (!PathContainment.IsWithin(addedPath, folder)) throw new InvalidOperationException(
						"Repair's destination " + addedPath + " lies outside " + folder + ".");
					// Each added path keeps the state of the deepest inside-scope claim over it,
					// or Protected when no such claim exists.
					var covers = record.ProtectedClaims.Where(claim => claim.Revision.Scope == ScopeRevisionKind.Inside && PathContainment.IsWithin(addedPath, claim.Folder)).OrderByDescending(claim => claim.Folder.Length).FirstOrDefault();
					var carried = covers is null ? StoredPermissionState.Protected : covers.State;
					var protectedRecord = await ApplyAutomaticProtectionAsync(record, addedPath, carried, outermost.State,
						false, cancellationToken).ConfigureAwait(false);
					if (protectedRecord?.State != carried) throw new InvalidOperationException(
						"Repair could no longer protect " + addedPath + " with its carried permission.");
				}
				// Worktree metadata is prepared for every checkout before any removal, so later
				// git steps find consistent administration data.
				await PrepareMetadataAsync(coreGit, folder, checkouts.Select(checkout => checkout.Target)
					.ToArray(), cancellationToken).ConfigureAwait(false);
				foreach (var member in plan.Where(member => member.Remove))
				{
					var destination = Path.Combine(workspaceRoot, Path.GetFileName(member.Checkout.WorktreePath));
					await ((IGitAdministration)coreGit).RemoveWorktreeForRepairAsync(member.Checkout.Target,
						member.Checkout.WorktreePath, cancellationToken).ConfigureAwait(false);
					outcomeMoves.Add(new SessionRepairMove(member.Checkout.WorktreePath, destination,
						member.Checkout.Branch ?? "HEAD"));
					// Removed worktrees also leave the session's grant.
					await RemoveAsync(record.Id, member.Checkout.WorktreePath).ConfigureAwait(false);
				}
				foreach (var member in plan.Where(member => !member.Remove && member.Residual.Count > 0))
				{
					var destination = Path.Combine(workspaceRoot, Path.GetFileName(member.Checkout.WorktreePath));
					await ((IGitAdministration)coreGit).RemoveWorktreeForRepairAsync(member.Checkout.Target,
						member.Checkout.WorktreePath, cancellationToken).ConfigureAwait(false);
					outcomeMoves.Add(new SessionRepairMove(member.Checkout.WorktreePath, destination,
						member.Checkout.Branch ?? "HEAD"));

					// A detached checkout is recreated at its resolved commit, because it has no
					// branch to name.
					var registrationReference = member.Checkout.Branch ??
						await ((IGitAccess)coreGit).ResolveCommitAsync(member.Checkout.Target,
							member.Checkout.WorktreePath, "HEAD", cancellationToken).ConfigureAwait(false);
					await ((IGitAccess)coreGit).CreateWorktreeAsync(member.Checkout.Target,
						new GitWorktreeRequest(member.Checkout.SourceRepository, destination,
							registrationReference, member.Checkout.Branch), cancellationToken)
						.ConfigureAwait(false);
					foreach (var stray in member.Residual)
					{
						var from = Path.Combine(member.Checkout.WorktreePath, stray);
						var to = Path.Combine(destination, stray);
						// Each destination is checked again just before moving, because a link
						// created meanwhile could redirect the move out of the recovery root.
						if (PathContainment.IsUnsafeSymbolicOutput(to, workspaceRoot)) throw new UnauthorizedAccessException(
							"Repair's recovery leaf " + to + " has become unsafe.");
						//A loose object or recorded leftover is already checkout-independent; a dirty path must travel.
						if (Taldenix.Common.Git.GitPathChecks.NamedPathExists(from)) System.IO.Directory.Move(from, to);
					}
					await UpdateWorkspaceAsync(record, revision, [destination], primary: null, provisioning: false,
						prompt: null, claim: folder).ConfigureAwait(false);
					// Each update advances the revision, so the next update and any restore use
					// the latest one.
					revision = record.Revision;
				}
				foreach (var member in plan)
				{
					//A symbolic link occupying the registered destination is unsafe stray state, even though it is not a directory.
					if (member.Remove && (System.IO.Directory.Exists(member.Checkout.WorktreePath) ||
						System.IO.File.Exists(member.Checkout.WorktreePath) || SymbolicLink(
						member.Checkout.WorktreePath) is not null))
					{
						string destination = Path.Combine(workspaceRoot, Path.GetFileName(
							member.Checkout.WorktreePath));
						if (PathContainment.IsUnsafeSymbolicOutput(destination, workspaceRoot)) throw new UnauthorizedAccessException(
							"Repair's recovery leaf " + destination + " has become unsafe.");
						if (PathContainment.IsWithin(destination, member.Checkout.WorktreePath)) throw new InvalidOperationException(
							"Repair would move the stray checkout " + member.Checkout.WorktreePath + " into itself.");
						var strayProtection = record.ProtectedClaims.Where(claim => claim.Revision.Scope ==
							ScopeRevisionKind.Inside && PathContainment.IsWithin(member.Checkout.WorktreePath,
							claim.Folder)).OrderByDescending(claim => claim.Folder.Length).FirstOrDefault();
						string destinationParent = Path.GetDirectoryName(destination)!;
						// The move is refused if the destination already exists or if either
						// parent is a changing symbolic link.
						if (GitPathChecks.NamedPathExists(destination) || Taldenix.Common.Git.GitPathChecks.VolatileSymbolicLink(destinationParent) ||
							Path.GetDirectoryName(destinationParent) is var workspaceParent &&
							Taldenix.Common.Git.GitPathChecks.VolatileSymbolicLink(workspaceParent ?? string.Empty))
							throw new UnauthorizedAccessException("Repair's quarantine location, " + destinationParent + ", changed before an unsafe move.");
						// Whether the path was a directory is recorded before the move, because
						// afterwards the original path is gone.
						bool wasDirectory = SymbolicLink(member.Checkout.WorktreePath) is null &&
							System.IO.Directory.Exists(member.Checkout.WorktreePath);
						await RunCancellableAsync(() => RepairPathContainment.MoveNamedPath(member.Checkout.WorktreePath, destination,
							(current, replacement) => PathContainment.IsWithin(replacement, current), cancellationToken),
							cancellationToken: cancellationToken).ConfigureAwait(false);
						RepairPathContainment.ApplyMovedProtection(record, member.Checkout.WorktreePath, destination,
							workspaceRoot, record.ProtectedClaims, strayProtection?.State,
							outcomeMoves.Add, message =>
							{
								try { Notify(message); }
								catch
								{
									//The filesystem move is already durable and cannot be rolled back from a notifier failure.
								}
							}, wasDirectory);
					}
				}
			}
			catch (Exception exception)
			{
				await RestoreAsync(record, revision).ConfigureAwait(false);
				// Once something has moved, or for failures other than step and authorization
				// errors, a partial outcome reports the moves already made. Step and authorization
				// failures with no moves propagate.
				if (outcomeMoves.Count > 0 || exception is not RepairStepException && exception is not UnauthorizedAccessException) return new SessionRepairOutcome(folder,
					members.Members.Select(member => member.Worktree.Directory).ToArray(), outcomeMoves,
					workspaceRoot,
					members.Members.Select(member => member.Snapshot).SelectMany(checkout => checkout.Conflicts).ToArray(),
					readable, ConditionPresentation.Symptom(exception.Message), WorkspaceFailureOf(exception));
				throw;
			}
		}
		//After automatic recovery, an unchanged checkout gets endpoint-backed lock coverage when everything beneath it is locked.
		await ApplyFirstRunProtectionAsync(record, cancellationToken).ConfigureAwait(false);
		// The recovery root is reported only when something was moved into it.
		return new SessionRepairOutcome(folder, members.Members.Select(member => member.Worktree.Directory).ToArray(),
			outcomeMoves, moves ? workspaceRoot : null,
			members.Members.Select(member => member.Snapshot).SelectMany(checkout => checkout.Conflicts).ToArray(), readable,
			null, null);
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
		//Every checkout whose registration locks the directory must be removed first, each under its own repository's metadata lock.
		var mayRemove = GitWorkspaceRepair.OwnedStrays(
			members.Members.Select(entry => entry.Snapshot).ToArray(), Array.Empty<string>());
		// Metadata is pruned once per distinct source repository, covering both owned strays and
		// member worktrees.
		foreach (string repository in members.Members.Select(entry => entry.Snapshot.SourceRepository)
			.Distinct(StringComparer.Ordinal))
			await ((IGitAdministration)coreGit).PruneWorkspaceMetadataAsync(Target(record.Id), repository,
				mayRemove.Concat(members.Members.Select(entry => entry.Snapshot.WorktreePath)).ToArray(),
				cancellationToken).ConfigureAwait(false);
		var doomed = members.Members.Select(entry => entry.Worktree.Directory).ToArray();
		// The sessions being deleted are excluded from claim checks, so their own claims do not
		// block removal.
		var deleting = await SessionIdsForWorkspaceMaintenanceAsync(folder: path)
			.ConfigureAwait(false);
		var removals = await lifetime.WorkspaceMaintenance.ReserveRemovalsAsync(deleting,
			folder: path).ConfigureAwait(false);
		// Registrations are removed inside a serialized removal that protects the reserved paths.
		// Its failures are ignored so that reserved removals still run.
		await GitWorkspaceRepair.CompleteIgnoringAsync(lifetime.WorkspaceMaintenance.SerializeRemoval(
			[member.Directory], removals.Protect, coreGit,
			() => RemoveRegistrationsAsync(record, project, doomed, deleting,
				cancellationToken)), cancellationToken: cancellationToken).ConfigureAwait(false);
		foreach (var removal in removals.Removals) await RemoveUnclaimedWorkspaceAsync(removal, deleting,
			cancellationToken).ConfigureAwait(false);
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
		string path, IReadOnlyCollection<Guid> deleting, CancellationToken cancellationToken) =>
		(await store.ListAllSessionsAsync(cancellationToken).ConfigureAwait(false)).Any(session =>
			!session.Archived && !deleting.Contains(session.Id) && session.CreatedWorkspaces.Any(claim =>
				PathContainment.IsWithin(ToolPaths.Real(claim), path) ||
				PathContainment.IsWithin(path, ToolPaths.Real(claim))));

	/// <summary>Returns a session's workspace folder, the folders under it, and any failures from reading them.</summary>
	public async Task<OwnerWorkspaceSnapshot> ReadWorkspaceAsync(
		ConversationOwner owner, CancellationToken cancellationToken = default)
	{
		// The read gate keeps project moves out while folders are read. It is released in finally
		// even when a read fails.
		ProjectMoveGate.EnterRead();
		try
		{
			var project = OwnerProject(owner);
			var coreGit = git ?? throw new InvalidOperationException("Workspace reads are not configured.");
			var readable = (await FilesAsync(FuReservation(), cancellationToken).ConfigureAwait(false)).Search;
		var reads = await OwnerGitReadsAsync(Target(owner.Id), coreGit, readable,
			cancellationToken).ConfigureAwait(false);
		var reader = reads.Reader;
		//Read-only remains display-only: no file-scope approval, runtime materialization, or first-run mutation.
			if (!await reader.IsRepositoryAsync(Target(owner.Id), project.WorkingDirectory,
				cancellationToken).ConfigureAwait(false))
			{
				return new OwnerWorkspaceSnapshot([], [],
				[new OwnerWorkspaceFailure(project.WorkingDirectory, project.WorkingDirectory,
				"This workspace is not a git checkout, so it cannot provide a repository snapshot.")]);
			}
			//Each folder is checked on its own, so only the repositories among them are read.
			var folders = await Task.WhenAll(project.Directories.Select(async folder => await git!.IsRepositoryAsync(
					Target(owner.Id), folder, cancellationToken).ConfigureAwait(false) ? folder : null)).ConfigureAwait(false);
			//The globally reserved lane serializes all real Git work, including repository identity prepare-ahead.
			var snapshot = await Task.WhenAll(folders.Where(folder => folder is not null).Select(folder =>
				reader.ReadSnapshotAsync(Target(owner.Id), folder!, cancellationToken))).ConfigureAwait(false);
			// Folders that are not repositories are dropped, so the snapshot may hold fewer
			// entries than the project has directories.
			return new OwnerWorkspaceSnapshot(snapshot, [], []);
		}
		finally
		{
			ProjectMoveGate.ExitRead();
		}
	}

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
	/// Runs git reads through the lane authorized for the session whose grant describes their target,
	/// reusing a dispatcher carrying the same target instead of opening a second one. With no
	/// authorized folder there is nothing to scope, so the read rides the manager's own dispatcher.
	/// </summary>
	private async Task<OwnerGitReads> OwnerGitReadsAsync(
		HostScopeTarget target, ICoreGit coreGit, IReadOnlyList<string> readable,
		CancellationToken cancellationToken)
	{
		// With no readable folders, no scoped dispatcher is made and the manager's own git is
		// used. created stays null, so disposing releases nothing.
		var created = readable.Count == 0 ? null : await SessionScopedGitAsync(target, coreGit, readable,
			cancellationToken).ConfigureAwait(false);
		return new OwnerGitReads(created ?? coreGit, created);
	}

	/// <summary>
	/// Reads the target worktree and, when it is one of the session's own worktrees, every sibling
	/// checkout of the shared repository, so a switch can point at one.
	/// </summary>
	private async Task<(bool Workspace, List<(SessionWorktree Worktree, GitRepositorySnapshot Snapshot)> Members)> InspectWorktreesAsync(
		ICoreGit coreGit, StoredSession record, Project project, string path, CancellationToken cancellationToken)
	{
		var target = new HostScopeTarget(HostScopeKind.Session, record.Id);
		var reads = await OwnerGitReadsAsync(target, coreGit, [path], cancellationToken).ConfigureAwait(false);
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
		var snapshot = await store.GetSessionSnapshotAsync(record.Id, CancellationToken.None).ConfigureAwait(false);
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
		await ApplySessionUpdateAsync(new SessionUpdate(record.Id, revision)
		{
			Policy = new SessionPolicyEdit(record.Mode, record.Directories)
			{
				PrimaryDirectory = record.PrimaryDirectory,
			}
		}, CancellationToken.None).ConfigureAwait(false);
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
