/*
 * Keeps the state behind a Git panel. It follows a session's folders, or a folder the user picked,
 * and scans those roots for repositories. For the selected repository it reads status, branches,
 * history and diff documents, and it runs Git actions such as stage, commit, merge and push. Every
 * field change goes through Update under gate, which rebuilds the GitWorkspaceShown snapshot and
 * raises Changed only when that snapshot differs. The usual path is FollowSessionAsync or
 * ChooseFolderAsync, then UseRootsAsync, then ScanAsync (DiscoverAsync, ProbeAsync, RowAsync),
 * then WatchAsync and ReadSelectedAsync. Results from superseded work are dropped by comparing
 * revision counters or token-source references before they are published.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Shared;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;
using System.IO;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>
/// Owns the panel's mutable state, its semaphores and its file watches. DisposeAsync cancels stop,
/// so every operation token derived from it is cancelled, and Update becomes a no-op afterwards.
/// </summary>
internal sealed class GitWorkspaceState : IAsyncDisposable
{
	/// <summary>
	/// Number of commits or versions read per history page; the next page passes the count already
	/// loaded as its skip, so the second page of a branch uses skip 50.
	/// </summary>
	private const int PageSize = 50;
	/// <summary>
	/// Shown instead of the raw error when a history read fails with RevisionNotFound, the case of
	/// a branch with no commits.
	/// </summary>
	private const string NoCommits = "This branch has no commits yet.";

	private readonly Taldenix.Agent.Sdk.IFileAccess files;
	private readonly IGitAccess git;
	private readonly ISessionManager sessions;
	private readonly IPluginUi ui;
	private readonly INotifier notifications;
	private readonly IFolderPicker picker;
	private readonly IRightPanels panels;
	/// <summary>
	/// Linked to the lifetime token and cancelled by DisposeAsync; each public operation links its
	/// own token with this one, and watch callbacks run with this token alone.
	/// </summary>
	private readonly CancellationTokenSource stop;
	/// <summary>
	/// Allows one Git action at a time; MutateAsync holds it across the action and the rescan that
	/// follows.
	/// </summary>
	private readonly SemaphoreSlim mutation = new(1);
	/// <summary>
	/// Serializes replacing and releasing the watches list, which gate does not guard because
	/// disposing watches is awaited.
	/// </summary>
	private readonly SemaphoreSlim watchGate = new(1);
	// Discovery per scan is unbounded (a root's subtree can be huge); the git
	// reads it triggers share this budget rather than arriving unthrottled.
	private readonly SemaphoreSlim gitSlots = new(Environment.ProcessorCount);
	/// <summary>
	/// The most recent scan's token source. A new scan cancels the previous one, following no
	/// session cancels and clears it, and a finished scan publishes only while it is still this one.
	/// </summary>
	private CancellationTokenSource? scan;
	/// <summary>
	/// Bumped atomically at the start of each ReadSelectedAsync; its value orders the reads so an
	/// older answer cannot overwrite a newer one.
	/// </summary>
	private long readRevision;
	// Written only while holding gate.
	private long publishedRevision;
	/// <summary>
	/// Guards every field below except watches; Update, Selected and the other short readers take
	/// it and never await inside it.
	/// </summary>
	private readonly object gate = new();
	/// <summary>
	/// Only touched while watchGate is held.
	/// </summary>
	private readonly List<PathWatch> watches = [];
	/// <summary>
	/// Remembers, per owner id, the worktree last selected for that owner; Initial prefers it when
	/// a scan picks a selection, so it outlives root changes.
	/// </summary>
	private readonly Dictionary<Guid, string> choices = new();
	private IReadOnlyList<string> roots = [];
	/// <summary>
	/// Maps each root to the Git access used for it. It is empty when Git is unavailable, which
	/// makes Selected return null and RefreshAsync return early.
	/// </summary>
	private Dictionary<string, IGitAccess> accesses = new(StringComparer.Ordinal);
	private IReadOnlyList<GitRepositoryRow> repositories = [];
	private IReadOnlyList<GitBranchReference> branchRefs = [];
	/// <summary>
	/// Ahead and behind counts per local branch ref against its upstream; a null side means the
	/// ancestry read was refused.
	/// </summary>
	private Dictionary<string, (int? Left, int? Right)> counts = new(StringComparer.Ordinal);
	private IReadOnlyList<GitCommitRow> branchHistory = [];
	private string commitMessage = string.Empty;
	private GitSource? source;
	/// <summary>
	/// The owner's primary root, used by Initial to pick the repository to select first.
	/// </summary>
	private string? primary;
	/// <summary>
	/// The followed session is tracked even while a picked folder is shown, so UseSessionAsync can
	/// switch back and OpenTarget can still open Files for that session.
	/// </summary>
	private Guid? followed;
	private Guid? followedProject;
	private bool scanning;
	private string? selected;
	private GitStatusSnapshot? status;
	private GitHistoryOf? historyOf;
	private string? browsedBranch;
	/// <summary>
	/// The commit the first branch-history page resolved to; later pages read from it rather than
	/// the ref, so commits landing in between do not shift the pages.
	/// </summary>
	private string? branchHistoryOid;
	private bool branchHistoryHasMore;
	private GitHistoryShown? fileHistory;
	private string? runningAction;
	private string? diagnostic;
	private GitDocumentShown? document;
	/// <summary>
	/// Bumped on every open, close and selection clear; a document read publishes only while this
	/// still equals the value it started with.
	/// </summary>
	private long documentRevision;
	/// <summary>
	/// Id of the last ShowDiffAsync invocation applied; receiving the same id again does nothing.
	/// </summary>
	private Guid appliedInvocation;
	private bool disposed;

	/// <summary>
	/// The last published snapshot; only Update replaces it.
	/// </summary>
	internal GitWorkspaceShown Shown { get; private set; } = GitWorkspaceShown.Empty;
	/// <summary>
	/// Raised outside the lock, and only after Shown has changed.
	/// </summary>
	internal event Action? Changed;
	internal IPluginUi Ui => ui;

	internal GitWorkspaceState(
		Taldenix.Agent.Sdk.IFileAccess files,
		IGitAccess git,
		ISessionManager sessions,
		IPluginUi ui,
		INotifier notifications,
		IFolderPicker picker,
		IRightPanels panels,
		CancellationToken lifetime)
	{
		this.files = files;
		this.git = git;
		this.sessions = sessions;
		this.ui = ui;
		this.notifications = notifications;
		this.picker = picker;
		this.panels = panels;
		this.stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
	}

	/// <summary>
	/// Records the session, then reloads its roots only when the session differs and no picked
	/// folder is shown. With a folder shown, the new session is only remembered. A null session
	/// tears down the scan, watches and repositories.
	/// </summary>
	internal async Task FollowSessionAsync(SessionSnapshot? session, CancellationToken cancellationToken)
	{
		// Both flags are computed inside the same Update as the writes, so the comparison sees the
		// value being replaced.
		bool same = false, folder = false;
		Update(() =>
		{
			same = followed == session?.Id;
			folder = source is FolderSource;
			followed = session?.Id;
			followedProject = session?.ProjectId;
		});
		if (same || folder)
		{
			return;
		}
		if (session is null)
		{
			// A running scan is cancelled and dropped first, so it can neither publish the old
			// repositories nor watch roots that are gone.
			lock (gate)
			{
				scan?.Cancel();
				scan?.Dispose();
				scan = null;
			}
			// Runs after the scan is dropped, so a scan cannot re-create watches that this call
			// has just released.
			await ReleaseWatchesAsync().ConfigureAwait(false);
			Update(() =>
			{
				source = null;
				roots = [];
				accesses = new(StringComparer.Ordinal);
				repositories = [];
				ClearSelection();
				scanning = false;
				diagnostic = null;
			});
			return;
		}
		// The owner path reads the session's roots, rebinds Git to the session's scope, and
		// rescans.
		await UseOwnerAsync(session.Id, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Lets the user pick a folder, checks that it resolves to a directory, then makes it the
	/// single root and scans it. An IO or access failure becomes part of the diagnostic text rather
	/// than an exception.
	/// </summary>
	internal async Task ChooseFolderAsync(CancellationToken cancellationToken)
	{
		string? picked = await picker.PickFolderAsync("Choose a Git folder").ConfigureAwait(false);
		if (picked is null)
		{
			return;
		}
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
		var token = linked.Token;
		var application = await files.ForApplicationAsync(token).ConfigureAwait(false);
		string? unreadable = null;
		FileEntry? resolved;
		try
		{
			resolved = await application.GetInfoAsync(picked, token).ConfigureAwait(false);
		}
		catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
		{
			resolved = null;
			// Suffix such as " (IOException): " plus the message, appended to the
			// unavailable-folder diagnostic below.
			unreadable = " (" + failure.GetType().Name + "): " + failure.Message;
		}
		// A null result from the catch, a missing path and a path that is a file all end here.
		if (resolved is not { Kind: FileEntryKind.Directory })
		{
			Update(() => diagnostic = unreadable is null
				? "The selected folder is unavailable."
				: "The selected folder is unavailable" + unreadable);
			return;
		}
		// The resolved path is used instead of the picked string, so rows and watches use the path
		// form the file service reports.
		string root = resolved.Path;
		// False means Git is unavailable; UseRootsAsync has already set the diagnostic, so there
		// is nothing to scan.
		if (!await UseRootsAsync(new FolderSource(root), [root], null, token).ConfigureAwait(false))
		{
			return;
		}
		await ScanAsync(token).ConfigureAwait(false);
	}

	/// <summary>
	/// Switches from a picked folder back to the followed session, if one is followed.
	/// </summary>
	internal async Task UseSessionAsync(CancellationToken cancellationToken)
	{
		Guid? target;
		lock (gate)
		{
			target = followed;
		}
		if (target is Guid id)
		{
			await UseOwnerAsync(id, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Loads an owner's roots: worker sessions get their files through ForWorkerAsync, other
	/// sessions through ForSessionAsync. A missing session or file access sets a diagnostic.
	/// Otherwise the roots replace the current ones and are scanned.
	/// </summary>
	private async Task UseOwnerAsync(Guid owner, CancellationToken cancellationToken)
	{
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
		var token = linked.Token;
		var session = await sessions.GetSessionAsync(owner, token).ConfigureAwait(false);
		bool worker = session?.Kind is ConversationKind.Worker;
		var application = session is null
			? null
			: await (worker
				? files.ForWorkerAsync(owner, token)
				: files.ForSessionAsync(owner, token)).ConfigureAwait(false);
		if (session is null || application is null)
		{
			Update(() => diagnostic = "The session's folders are unavailable.");
			return;
		}
		var snapshot = await application.GetSnapshotAsync(token).ConfigureAwait(false);
		// OrderByDescending on the flag puts the primary root first, and the stable sort keeps the
		// other roots in order. For roots A, then B marked primary, found is [B, A]; Distinct
		// drops a repeated path, which ToDictionary in UseRootsAsync needs.
		var found = snapshot.Roots
			.OrderByDescending(root => root.IsPrimary)
			.Select(root => root.Path)
			.Distinct(StringComparer.Ordinal)
			.ToArray();
		// Falls back to the first root when none is marked primary, and is null only when there
		// are no roots.
		string? primaryPath = snapshot.Roots.FirstOrDefault(root => root.IsPrimary)?.Path
			?? found.FirstOrDefault();
		if (!await UseRootsAsync(new OwnerSource(owner, session.ProjectId, worker), found, primaryPath, token).ConfigureAwait(false))
		{
			return;
		}
		await ScanAsync(token).ConfigureAwait(false);
	}

	/// <summary>
	/// Remembers the choice for an owner source, clears everything tied to the old selection
	/// (status, branches, history, document), then reads status and branches for the new one.
	/// </summary>
	internal async Task SelectRepositoryAsync(string worktree, CancellationToken cancellationToken)
	{
		Update(() =>
		{
			if (source is OwnerSource)
			{
				choices[((OwnerSource)source).OwnerId] = worktree;
			}
			ClearSelection();
			selected = worktree;
		});
		await ReadSelectedAsync(withBranches: true, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Resets the branch list and the resolved oid before reading, so the first page starts from
	/// the ref itself with skip 0.
	/// </summary>
	internal async Task ShowBranchHistoryAsync(string refName, CancellationToken cancellationToken = default)
	{
		var call = Selected();
		if (call is null)
		{
			return;
		}
		Update(() =>
		{
			historyOf = GitHistoryOf.Branch;
			browsedBranch = refName;
			branchHistory = [];
			branchHistoryOid = null;
			branchHistoryHasMore = false;
		});
		await ReadBranchHistoryAsync(call, refName, null, 0, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Continues a branch listing. Skip is the number of rows already shown, and the read starts
	/// from the oid the first page resolved. It returns when no first page has resolved yet.
	/// </summary>
	internal async Task LoadMoreBranchHistoryAsync(CancellationToken cancellationToken = default)
	{
		var call = Selected();
		if (call is null)
		{
			return;
		}
		string? refName;
		string? resolved;
		int skip;
		lock (gate)
		{
			refName = browsedBranch;
			resolved = branchHistoryOid;
			skip = branchHistory.Count;
		}
		if (refName is null || resolved is null)
		{
			return;
		}
		await ReadBranchHistoryAsync(call, refName, resolved, skip, cancellationToken).ConfigureAwait(false);
	}

	internal void SetCommitMessage(string message)
		=> Update(() => commitMessage = message);

	/// <summary>
	/// Rescans quietly and then reloads whichever history was open. The history view is captured
	/// first because the scan clears the selection, and the history with it, when the selected
	/// worktree disappears.
	/// </summary>
	internal async Task RefreshAsync(CancellationToken cancellationToken)
	{
		GitHistoryOf? history;
		string? branch;
		GitHistoryShown? file;
		lock (gate)
		{
			// Roots without an access map mean Git is unavailable: nothing is scanned, and the
			// reason stays shown.
			if (roots.Count == 0 || accesses.Count == 0)
			{
				return;
			}
			history = historyOf;
			branch = browsedBranch;
			file = fileHistory;
		}
		// A quiet refresh: clearing the document here would yank a scrolled
		// review to the top.
		Update(() => diagnostic = null);
		await ScanAsync(cancellationToken).ConfigureAwait(false);
		if (history == GitHistoryOf.Branch && branch is not null)
		{
			// Reload from the top: resuming deeper would skip past the newest
			// commits the user may be looking for.
			await ShowBranchHistoryAsync(branch, cancellationToken).ConfigureAwait(false);
		}
		// File history reloads from HEAD, so its pages resolve to the current commit again.
		if (history == GitHistoryOf.File && file is not null)
		{
			await ShowFileHistoryAsync(file.Path, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Opens a change as a two-sided document. Unstaged compares the index with the working tree,
	/// Staged compares HEAD with the index, and any other view compares HEAD with the working tree.
	/// The HEAD side reads the original path, so a renamed file's old name is found in HEAD.
	/// </summary>
	internal async Task OpenChangeAsync(GitChangeRow change, GitFileView view, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(change);
		var call = Selected();
		if (call is null)
		{
			return;
		}
		string before = change.OriginalPath ?? change.Path;
		var (left, right) = view switch
		{
			GitFileView.Unstaged => ((GitSide)new IndexSide(change.Path), (GitSide)new WorkingTreeSide()),
			GitFileView.Staged => ((GitSide)new CommitSide("HEAD", before), (GitSide)new IndexSide(change.Path)),
			_ => ((GitSide)new CommitSide("HEAD", before), (GitSide)new WorkingTreeSide()),
		};
		await OpenDocumentAsync(new GitDocumentRequest(
			call.Root, call.Worktree, change.Path, left, right, GitView.Changes), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Whether the selection is a session's checkout, which Files opens.</summary>
	internal bool CanOpenInFiles
	{
		// Takes gate because OpenTarget reads source and the followed ids.
		get
		{
			lock (gate)
			{
				return OpenTarget() is not null;
			}
		}
	}

	/// <summary>
	/// Asks the Files panel to open a changed file. It returns null on success, or a reason to show
	/// otherwise; a panel refusal is also stored as the diagnostic. Each request carries a fresh
	/// id.
	/// </summary>
	internal async Task<string?> OpenInFilesAsync(GitChangeRow change, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(change);
		(Guid Session, Guid Project, Guid? Openness)? opened;
		lock (gate)
		{
			opened = OpenTarget();
		}
		if (opened is not { } target)
		{
			return "Files opens the files of a session.";
		}
		var call = Selected();
		if (call is null)
		{
			return "Select a repository.";
		}
		// Change paths use '/'; Combine converts them to the platform separator before joining.
		string full = Combine(call.Worktree, change.Path);
		var result = await panels.OpenAsync(new PanelInvocation(new ContributionKey("taldenix.fileviewer", "files"),
			new SurfaceScopeContext(target.Project, target.Openness),
			new FileOpenArguments(Guid.NewGuid(), target.Project, target.Session, full).ToJson()), cancellationToken).ConfigureAwait(false);
		// A staged panel open counts as success, like an opened one.
		if (result.Status is PanelOpenStatus.Opened or PanelOpenStatus.Staged)
		{
			return null;
		}
		string reason = result.Diagnostic ?? "Files is unavailable.";
		Update(() => diagnostic = reason);
		return reason;
	}

	/// <summary>
	/// Absolute, normalized path of a change in the selected worktree, or null without a selection.
	/// </summary>
	internal string? FullPathOf(GitChangeRow change)
	{
		ArgumentNullException.ThrowIfNull(change);
		var call = Selected();
		return call is null ? null : Path.GetFullPath(Combine(call.Worktree, change.Path));
	}

	/// <summary>
	/// Null without a selection; otherwise the message text read for that commit from the selected
	/// worktree.
	/// </summary>
	internal async Task<string?> ReadCommitMessageAsync(string oid, CancellationToken cancellationToken)
	{
		var call = Selected();
		return call is null
			? null
			: await call.Git.ReadCommitMessageAsync(null, call.Worktree, oid, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Publishes an empty placeholder for the path first, so ReadFileHistoryAsync's path check
	/// accepts the first page; that page is read from HEAD.
	/// </summary>
	internal async Task ShowFileHistoryAsync(string path, CancellationToken cancellationToken)
	{
		var call = Selected();
		if (call is null)
		{
			return;
		}
		Update(() =>
		{
			historyOf = GitHistoryOf.File;
			fileHistory = new(path, string.Empty, ShownList<GitHistoryRow>.Empty, false);
		});
		await ReadFileHistoryAsync(call, path, "HEAD", 0, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Appends the next page only when the last page reported more. Skip equals the rows shown, and
	/// the read starts from the oid resolved earlier.
	/// </summary>
	internal async Task LoadMoreHistoryAsync(CancellationToken cancellationToken = default)
	{
		var call = Selected();
		if (call is null)
		{
			return;
		}
		GitHistoryShown? history;
		lock (gate)
		{
			history = fileHistory;
		}
		if (history is null || !history.HasMore)
		{
			return;
		}
		await ReadFileHistoryAsync(call, history.Path, history.ResolvedOid, history.Rows.Count, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Shows a single side: the file as it was at that commit, under the path it had there.
	/// </summary>
	internal async Task ViewVersionAsync(GitHistoryRow row, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(row);
		var call = Selected();
		var history = History();
		if (call is null || history is null)
		{
			return;
		}
		await OpenDocumentAsync(new GitDocumentRequest(
			call.Root, call.Worktree, history.Path, null, new CommitSide(row.Oid, row.PathAtCommit), GitView.History), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Compares the file at that commit, under its old path, with the current working tree copy.
	/// </summary>
	internal async Task CompareWithWorkingTreeAsync(GitHistoryRow row, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(row);
		var call = Selected();
		var history = History();
		if (call is null || history is null)
		{
			return;
		}
		await OpenDocumentAsync(new GitDocumentRequest(
			call.Root, call.Worktree, history.Path, new CommitSide(row.Oid, row.PathAtCommit), new WorkingTreeSide(), GitView.History), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Opens a diff requested from outside the panel. It finds the repository containing the
	/// absolute path, loading the owner's roots when no known repository contains it, and selects
	/// that repository if needed. It then compares the given reference, or HEAD, with the working
	/// tree.
	/// </summary>
	internal async Task ShowDiffAsync(GitDiffArguments arguments, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		lock (gate)
		{
			if (arguments.Invocation == appliedInvocation)
			{
				return;
			}
			appliedInvocation = arguments.Invocation;
		}
		// Containing picks the deepest worktree, so a path in a nested repository resolves to the
		// inner one.
		var row = Containing(arguments.Path);
		if (row is null)
		{
			await UseOwnerAsync(arguments.Owner, cancellationToken).ConfigureAwait(false);
			row = Containing(arguments.Path);
		}
		if (row is null)
		{
			Update(() => diagnostic = arguments.Path + " is not in a Git repository of this session's folders.");
			return;
		}
		string? chosen;
		lock (gate)
		{
			chosen = selected;
		}
		if (chosen != row.Worktree)
		{
			await SelectRepositoryAsync(row.Worktree, cancellationToken).ConfigureAwait(false);
		}
		// For worktree /w and path /w/src/a.cs this gives "src/a.cs", the '/' form Git paths use.
		string path = Path.GetRelativePath(row.Worktree, arguments.Path).Replace(Path.DirectorySeparatorChar, '/');
		await OpenDocumentAsync(new GitDocumentRequest(
			row.Root, row.Worktree, path, new CommitSide(arguments.GitReference ?? "HEAD", path), new WorkingTreeSide(), GitView.Changes), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Bumping the revision makes a read still in flight fail its completion check, so a closed
	/// document does not reappear.
	/// </summary>
	internal void CloseDocument() => Update(() =>
	{
		document = null;
		documentRevision++;
	});

	/// <summary>
	/// Stages both sides of a rename, so the staged snapshot records it as one change.
	/// </summary>
	internal Task StageAsync(GitChangeRow change, CancellationToken cancellationToken)
		=> MutateAsync("stage",
			async (call, token) =>
			{
				await call.Git.StageAsync(null, new GitStageRequest(
					call.Worktree,
					change.OriginalPath is null ? [change.Path] : [change.Path, change.OriginalPath]), token).ConfigureAwait(false);
				return "Staged " + change.Path;
			}, cancellationToken);

	internal Task UnstageAsync(GitChangeRow change, CancellationToken cancellationToken)
		=> MutateAsync("unstage",
			async (call, token) =>
			{
				// A rename is one record: leaving its origin staged would leave
				// the staged snapshot holding both sides of it.
				await call.Git.UnstageAsync(null, new GitUnstageRequest(
					call.Worktree,
					change.OriginalPath is null ? [change.Path] : [change.Path, change.OriginalPath]), token).ConfigureAwait(false);
				return "Unstaged " + change.Path;
			}, cancellationToken);

	/// <summary>
	/// Asks for confirmation first. Declining returns a null notice, so nothing is announced, but
	/// MutateAsync still rescans. A result other than Done is reported as the file having already
	/// been gone.
	/// </summary>
	internal Task DeleteAsync(GitChangeRow change, CancellationToken cancellationToken)
		=> MutateAsync("delete the file",
			async (call, token) =>
			{
				if (!await ui.ConfirmAsync(new ConfirmationRequest(
					"Delete file",
					"Delete " + change.Path + " from disk?",
					"Delete",
					true,
					null), token).ConfigureAwait(false))
				{
					return null;
				}
				var result = await call.Git.DeleteFileAsync(null, new GitFileActionRequest(call.Worktree, change.Path), token).ConfigureAwait(false);
				return result == Taldenix.Agent.Sdk.FileOperationOutcome.Done
					? "Moved " + change.Path + " to the Trash"
					: change.Path + " was already gone";
			}, cancellationToken);

	/// <summary>
	/// Reports whether the ignore entry was added or was already present.
	/// </summary>
	internal Task IgnoreAsync(GitChangeRow change, CancellationToken cancellationToken)
		=> MutateAsync("ignore the file",
			async (call, token) =>
			{
				var result = await call.Git.IgnoreFileAsync(null, new GitFileActionRequest(call.Worktree, change.Path), token).ConfigureAwait(false);
				return result.AlreadyPresent ? change.Path + " was already ignored" : "Ignored " + change.Path;
			}, cancellationToken);

	/// <summary>
	/// Reads the message before queuing behind any running action, so the commit uses the text as
	/// it was when Commit was pressed.
	/// </summary>
	internal Task CommitStagedAsync(CancellationToken cancellationToken)
	{
		string message;
		lock (gate)
		{
			message = commitMessage;
		}
		return MutateAsync("commit", async (call, token) =>
		{
			var result = await call.Git.CommitStagedAsync(null, new(call.Worktree, message), token).ConfigureAwait(false);
			lock (gate)
			{
				// Clear the box only while it still holds the committed text;
				// anything typed meanwhile stays.
				if (commitMessage == message)
				{
					commitMessage = string.Empty;
				}
			}
			// The notice shows the first seven characters of the new commit id.
			return "Committed " + result.CommitId[..7];
		}, cancellationToken);
	}

	/// <summary>
	/// branches: true makes the reread include branches, since the current branch changes.
	/// </summary>
	internal Task CheckoutAsync(string branchRef, CancellationToken cancellationToken = default)
		=> MutateAsync("check out the branch", async (call, token) =>
		{
			var result = await call.Git.CheckoutAsync(null, new(call.Worktree, branchRef), token).ConfigureAwait(false);
			return "Checked out " + GitNames.Branch(result.BranchRef);
		}, cancellationToken, branches: true);

	/// <summary>
	/// Creates a branch, passing the HEAD known from the last status read, then optionally checks
	/// it out. A missing start revision becomes a hint to commit first. A refused checkout is
	/// reported as a partial success, because the branch has already been created.
	/// </summary>
	internal Task CreateBranchAsync(string repository, string name, string startRef, bool checkout, CancellationToken cancellationToken)
		=> MutateAsync("create the branch", async (call, token) =>
		{
			string? expected;
			lock (gate)
			{
				expected = status?.Head;
			}
			try
			{
				await call.Git.CreateBranchAsync(null, new(repository, name, startRef, expected), token).ConfigureAwait(false);
			}
			catch (GitOperationException failure) when (failure.Failure == GitFailure.RevisionNotFound)
			{
				throw new GitPanelException("Commit once before creating a branch from this starting point.");
			}
			if (!checkout)
			{
				return "Created " + name;
			}
			try
			{
				await call.Git.CheckoutAsync(null, new(repository, "refs/heads/" + name), token).ConfigureAwait(false);
			}
			catch (Exception failure) when (IsRefusal(failure))
			{
				// The branch exists; the panel says what became of the checkout.
				throw new GitPanelException("Created " + name + ", but checking it out failed: " + Describe(failure));
			}
			return "Created and checked out " + name;
		}, cancellationToken, branches: true);

	/// <summary>
	/// Builds a message in Git's default merge wording, naming the current branch from the last
	/// snapshot, or "HEAD" when none is shown. Sequence turns the result into the notice or throws
	/// for conflicts.
	/// </summary>
	internal Task MergeAsync(string branchRef, CancellationToken cancellationToken = default)
		=> MutateAsync("merge", async (call, token) =>
		{
			string current = Shown.CurrentBranch?.DisplayName ?? "HEAD";
			string into = GitNames.Branch(branchRef);
			// A remote ref gets the remote-tracking wording; any other ref gets the plain branch
			// wording.
			string message = branchRef.StartsWith("refs/remotes/", StringComparison.Ordinal)
				? "Merge remote-tracking branch '" + into + "' into " + current
				: "Merge branch '" + into + "' into " + current;
			var result = await call.Git.MergeAsync(null, new GitMergeRequest(
				call.Worktree, GitSequenceAction.Start, branchRef, message), token).ConfigureAwait(false);
			return Sequence(result, "Merged " + into + " into " + current);
		}, cancellationToken, branches: true);

	/// <summary>
	/// Sequence reports a rebase that stopped on conflicts as an error telling the user to continue
	/// or abort.
	/// </summary>
	internal Task RebaseAsync(string branchRef, CancellationToken cancellationToken = default)
		=> MutateAsync("rebase", async (call, token) =>
		{
			string current = Shown.CurrentBranch?.DisplayName ?? "HEAD";
			var result = await call.Git.RebaseAsync(null, new GitRebaseRequest(
				call.Worktree, GitSequenceAction.Start, branchRef), token).ConfigureAwait(false);
			return Sequence(result, "Rebased " + current + " onto " + GitNames.Branch(branchRef));
		}, cancellationToken, branches: true);

	/// <summary>
	/// Fetch, pull and push use the configured remote and upstream; Command throws unless the
	/// result is Completed.
	/// </summary>
	internal Task FetchAsync(CancellationToken cancellationToken)
		=> MutateAsync("fetch",
			async (call, token) => Command(await call.Git.FetchConfiguredAsync(null, call.Worktree, token).ConfigureAwait(false), "Fetched"),
			cancellationToken, branches: true);

	internal Task PullAsync(CancellationToken cancellationToken)
		=> MutateAsync("pull",
			async (call, token) => Command(await call.Git.PullConfiguredAsync(null, call.Worktree, token).ConfigureAwait(false), "Pulled"),
			cancellationToken, branches: true);

	internal Task PushAsync(CancellationToken cancellationToken)
		=> MutateAsync("push",
			async (call, token) => Command(await call.Git.PushConfiguredAsync(null, call.Worktree, token).ConfigureAwait(false), "Pushed"),
			cancellationToken, branches: true);

	/// <summary>
	/// Runs the resolve command, then rereads status. If the path is still listed as conflicted, it
	/// throws so the panel shows what remains.
	/// </summary>
	internal Task ResolveAsync(string path, CancellationToken cancellationToken)
		=> MutateAsync("resolve the conflict", async (call, token) =>
		{
			Command(await call.Git.ResolveConflictAsync(null, new(call.Worktree, path), token).ConfigureAwait(false), null);
			// The plugin decides what counts as resolved, from the snapshot.
			var after = await call.Git.ReadStatusAsync(null, call.Worktree, token).ConfigureAwait(false);
			if (after?.Operation?.ConflictedPaths.Contains(path, StringComparer.Ordinal) == true)
			{
				throw new GitPanelException("Conflicts remain. Review and stage the resolved file before continuing.");
			}
			return "Resolved " + path;
		}, cancellationToken);

	internal Task ContinueAsync(CancellationToken cancellationToken)
		=> SequenceStepAsync(GitSequenceAction.Continue, cancellationToken);

	internal Task AbortAsync(CancellationToken cancellationToken)
		=> SequenceStepAsync(GitSequenceAction.Abort, cancellationToken);

	/// <summary>
	/// Continues or aborts whichever operation the last status reported, dispatching on its kind.
	/// Any kind other than "merge" or "rebase", or none at all, is refused with a message.
	/// </summary>
	private Task SequenceStepAsync(GitSequenceAction action, CancellationToken cancellationToken)
		=> MutateAsync(action == GitSequenceAction.Continue ? "continue" : "abort",
			async (call, token) =>
			{
				string? kind;
				lock (gate)
				{
					kind = status?.Operation?.Kind;
				}
				var result = kind switch
				{
					"merge" => await call.Git.MergeAsync(null, new GitMergeRequest(call.Worktree, action, null, null), token).ConfigureAwait(false),
					"rebase" => await call.Git.RebaseAsync(null, new GitRebaseRequest(call.Worktree, action, null), token).ConfigureAwait(false),
					_ => throw new GitPanelException("No merge or rebase is in progress."),
				};
				return Sequence(result, action == GitSequenceAction.Continue
					? "Continued the " + kind
					: "Aborted the " + kind);
			}, cancellationToken, branches: true);

	/// <summary>
	/// Derives from IOException so IsRefusal catches it and MutateAsync shows its message as the
	/// diagnostic.
	/// </summary>
	private sealed class GitPanelException(string message) : IOException(message);

	/// <summary>
	/// Outcome of listing one directory: entries on success, or the error when listing failed.
	/// </summary>
	private sealed record Listing(string Directory, IReadOnlyList<FileEntry>? Entries, Exception? Error);
	/// <summary>
	/// Outcome of probing a directory that holds ".git": the located repository if any, the row to
	/// show if any, and the entries needed to keep descending.
	/// </summary>
	private sealed record Probe(GitRepositoryLocation? Repository, GitRepositoryRow? Row, IReadOnlyList<FileEntry> Entries);
	/// <summary>
	/// The selection captured in one lock: root, worktree and access stay consistent for the whole
	/// operation even if the selection changes meanwhile.
	/// </summary>
	private sealed record Call(string Root, string Worktree, IGitAccess Git);

	/// <summary>
	/// A Git access bound to one owner's scope: a call whose scope is null runs in that scope, where
	/// the host resolves the owner's files and runs its git.
	/// </summary>
	internal class ScopedGit : System.Reflection.DispatchProxy
	{
		/// <summary>
		/// Set once by Bind, right after the proxy is created.
		/// </summary>
		private IGitAccess git = null!;
		private HostScopeTarget scope = null!;

		/// <summary>
		/// DispatchProxy.Create builds an object implementing IGitAccess whose calls all go to
		/// Invoke.
		/// </summary>
		internal static IGitAccess Bind(IGitAccess git, HostScopeTarget scope)
		{
			var bound = Create<IGitAccess, ScopedGit>();
			((ScopedGit)bound).git = git;
			((ScopedGit)bound).scope = scope;
			return bound;
		}

		/// <summary>
		/// When the first argument is null and that parameter is a HostScopeTarget, it is replaced
		/// with the bound scope; every other call passes through unchanged. DoNotWrapExceptions
		/// lets callers see the method's own exception instead of a TargetInvocationException.
		/// </summary>
		protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
		{
			if (args is [null, ..] && method!.GetParameters()[0].ParameterType == typeof(HostScopeTarget)) args[0] = scope;
			return method!.Invoke(git, System.Reflection.BindingFlags.DoNotWrapExceptions, null, args, null);
		}
	}

	/// <summary>
	/// Installs a new source and set of roots. It reads Git capabilities first, releases old
	/// watches, clears repositories and the selection, then binds the access map, or leaves it
	/// empty with a diagnostic when Git is unavailable. It returns whether a scan should follow.
	/// </summary>
	private async Task<bool> UseRootsAsync(
		GitSource next,
		IReadOnlyList<string> nextRoots,
		string? nextPrimary,
		CancellationToken cancellationToken)
	{
		var capabilities = await git.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
		await ReleaseWatchesAsync().ConfigureAwait(false);
		Update(() =>
		{
			source = next;
			roots = nextRoots;
			primary = nextPrimary;
			repositories = [];
			ClearSelection();
			scanning = false;
			if (!capabilities.IsAvailable)
			{
				diagnostic = "Git is unavailable. Install Git or set its configured path in Settings.";
				accesses = new(StringComparer.Ordinal);
				return;
			}
			diagnostic = null;
			// Every root is mapped to the same Git access, bound to the followed owner's scope so the
			// calls below that name no scope run in it. The per-root map lets Selected and
			// ReadDocumentAsync look the access up by a row's Root.
			var bound = next is OwnerSource owner
				? ScopedGit.Bind(git, new(owner.Worker ? HostScopeKind.Worker : HostScopeKind.Session, owner.OwnerId))
				: git;
			// ToDictionary throws on a repeated root; both callers pass distinct roots.
			accesses = nextRoots.ToDictionary(root => root, _ => bound, StringComparer.Ordinal);
		});
		return capabilities.IsAvailable;
	}

	/// <summary>
	/// Runs one Git action. It shows the action name, waits its turn on mutation, runs the action
	/// on the current selection, then rescans and rereads status, branches (when asked) and the
	/// open document, and finally posts the notice. Cancellations end quietly, and refusals become
	/// the diagnostic.
	/// </summary>
	private async Task MutateAsync(
		string action,
		Func<Call, CancellationToken, Task<string?>> run,
		CancellationToken cancellationToken,
		bool branches = false)
	{
		Update(() =>
		{
			// Set before the wait, so an action queued behind another already shows as running.
			runningAction = action;
			diagnostic = null;
		});
		try
		{
			// The wait is outside the inner try, so a cancelled wait never releases a slot it did
			// not take.
			await mutation.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				var call = Selected();
				if (call is null)
				{
					throw new GitPanelException("Select a repository.");
				}
				using var latest = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
				var token = latest.Token;
				var notice = await run(call, token).ConfigureAwait(false);
				// The watch normally delivers this refresh, but a filesystem watcher
				// can drop events; an operation must never strand the UI on stale
				// state. The scan leaves the document open, so the review survives.
				await ScanAsync(token).ConfigureAwait(false);
				await ReadSelectedAsync(withBranches: branches, token).ConfigureAwait(false);
				await RereadDocumentAsync(token).ConfigureAwait(false);
				if (notice is not null)
				{
					// Notification title is "Commit" for commits and the action text for
					// everything else.
					await notifications.NotifyAsync(new SystemNotification(
						string.Equals(action, "commit", StringComparison.Ordinal) ? "Commit" : action,
						notice), token).ConfigureAwait(false);
				}
			}
			finally
			{
				mutation.Release();
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested)
		{
		}
		catch (Exception error) when (IsRefusal(error))
		{
			Update(() => diagnostic = Describe(error));
		}
		finally
		{
			Update(() => runningAction = null);
		}
	}

	/// <summary>
	/// Reads status and, when asked, branches with ahead and behind counts for the selected
	/// worktree. It publishes them only if no newer read has published and the selection is
	/// unchanged. A refused status read sets the diagnostic and publishes nothing.
	/// </summary>
	private async Task ReadSelectedAsync(bool withBranches, CancellationToken cancellationToken)
	{
		var call = Selected();
		// Taken before the reads, so the order of publishing follows the order the reads started,
		// not the order they finish.
		long revision = Interlocked.Increment(ref readRevision);
		if (call is null)
		{
			Update(ClearSelection);
			return;
		}
		GitStatusSnapshot? read;
		try
		{
			read = await call.Git.ReadStatusAsync(null, call.Worktree, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (IsRefusal(error))
		{
			Update(() => diagnostic = Describe(error));
			return;
		}
		IReadOnlyList<GitBranchReference>? references = null;
		Dictionary<string, (int? Left, int? Right)>? counted = null;
		if (withBranches)
		{
			try
			{
				references = await call.Git.ReadBranchesAsync(null, call.Worktree, cancellationToken).ConfigureAwait(false);
				// Counts only local branches that have an upstream and are not checked out in a
				// different worktree.
				var tracked = references
					.Where(branch => branch.UpstreamRef is not null
						&& branch.RefName.StartsWith("refs/heads/", StringComparison.Ordinal)
						&& (branch.CheckedOutWorktree is null || branch.CheckedOutWorktree == call.Worktree))
					.ToArray();
				// Each ancestry read takes a git slot, and a refusal gives that branch null counts
				// instead of failing the whole branch list.
				var ahead = await Task.WhenAll(tracked
					.Select(async branch =>
					{
						try
						{
							var ancestry = await InSlotAsync(
								() => call.Git.ReadAncestryAsync(null, new(call.Worktree, branch.RefName, branch.UpstreamRef!), cancellationToken),
								cancellationToken).ConfigureAwait(false);
							return ((int?)ancestry.LeftAhead, (int?)ancestry.RightAhead);
						}
						catch (Exception failure) when (IsRefusal(failure))
						{
							return ((int?)null, (int?)null);
						}
					})).ConfigureAwait(false);
				// Task.WhenAll keeps the order of its inputs, so zipping with tracked pairs each
				// count with its own branch.
				counted = tracked.Zip(ahead, (branch, count) => (branch.RefName, count)).ToDictionary(pair => pair.RefName, pair => pair.count, StringComparer.Ordinal);
			}
			catch (Exception error) when (IsRefusal(error))
			{
				Update(() => diagnostic = Describe(error));
			}
		}
		Update(() =>
		{
			// Latest-wins by sequence is what makes a newer selection's answer
			// land last instead of being clobbered by a slower, older read.
			if (revision < publishedRevision || selected != call.Worktree)
			{
				return;
			}
			publishedRevision = revision;
			status = read;
			if (references is not null)
			{
				branchRefs = references;
			}
			if (counted is not null)
			{
				counts = counted;
			}
			// Only the selected row's counts are refreshed from this status; other rows keep
			// theirs.
			repositories = [.. repositories.Select(row => row.Worktree == call.Worktree ? Counted(row, read) : row)];
		});
	}

	/// <summary>
	/// The flag is set under gate, so only the first call proceeds, and every later Update returns
	/// without effect.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		lock (gate)
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
		}
		await stop.CancelAsync().ConfigureAwait(false);
		await ReleaseWatchesAsync().ConfigureAwait(false);
		Changed = null;
		stop.Dispose();
	}

	/// <summary>
	/// Limits concurrent git reads to the processor count, however many listings and probes the
	/// scan has running.
	/// </summary>
	private async Task<T> InSlotAsync<T>(Func<Task<T>> read, CancellationToken cancellationToken)
	{
		await gitSlots.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			return await read().ConfigureAwait(false);
		}
		finally
		{
			gitSlots.Release();
		}
	}

	/// <summary>
	/// Display name relative to the root; the root itself ("." as a relative path) shows as its
	/// folder name. Root /w/app gives "app" for /w/app and "lib" for /w/app/lib.
	/// </summary>
	private static string Display(string root, string path)
		=> Path.GetRelativePath(root, path) is "." ? Path.GetFileName(Path.TrimEndingDirectorySeparator(root)) : Path.GetRelativePath(root, path);

	/// <summary>
	/// The failure types treated as expected and shown to the user; any other exception propagates.
	/// GitPanelException counts because it is an IOException.
	/// </summary>
	private static bool IsRefusal(Exception error)
		=> error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException or InvalidDataException;

	/// <summary>
	/// Drops the " (Parameter 'x')" suffix an ArgumentException adds, so "Bad ref (Parameter
	/// 'name')" shows as "Bad ref".
	/// </summary>
	private static string Describe(Exception error)
		=> error is ArgumentException argument && argument.ParamName is { } name
			? error.Message.Replace(" (Parameter '" + name + "')", string.Empty, StringComparison.Ordinal)
			: error.Message;

	private static string Combine(string worktree, string relative)
		=> Path.Combine(worktree, relative.Replace('/', Path.DirectorySeparatorChar));

	/// <summary>
	/// Completed returns the success notice; Conflicted and every other state throw, using Git's
	/// diagnostic when one is given.
	/// </summary>
	private static string Sequence(GitSequenceResult result, string success)
	{
		switch (result.State)
		{
			case GitSequenceState.Completed:
				return success;
			case GitSequenceState.Conflicted:
				throw new GitPanelException("Git stopped on conflicts. Resolve them, stage the files, then Continue, or Abort.");
			default:
				throw new GitPanelException(result.Diagnostic
					?? "Git did not confirm the outcome. Refresh to inspect the repository before trying again.");
		}
	}

	/// <summary>
	/// Any state other than Completed throws; success may be null to post no notice.
	/// </summary>
	private static string? Command(GitCommandResult result, string? success)
	{
		if (result.State != GitCommandState.Completed)
		{
			throw new GitPanelException(result.Diagnostic
				?? "Git did not confirm the outcome. Refresh to inspect the repository before trying again.");
		}
		return success;
	}

	/// <summary>
	/// Replaces any running scan. It takes a snapshot of the roots and access map, discovers
	/// repositories under every root, and publishes the sorted rows, keeping the selection when it
	/// still exists or choosing one with Initial. It then re-creates the watches and reads the
	/// selection. Work from a superseded scan is never published.
	/// </summary>
	private async Task ScanAsync(CancellationToken cancellationToken)
	{
		CancellationTokenSource current;
		string[] scannedRoots;
		Dictionary<string, IGitAccess> access;
		lock (gate)
		{
			if (roots.Count == 0)
			{
				return;
			}
			current = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
			scan?.Cancel();
			scan?.Dispose();
			scan = current;
			// Copied under the lock, so a root change during the scan does not alter what this
			// scan walks.
			scannedRoots = roots.ToArray();
			access = accesses;
		}
		Update(() => scanning = true);
		try
		{
			// Roots discover concurrently: a slow root must not hold back the
			// repositories beneath the others from appearing.
			var discovered = await Task.WhenAll(scannedRoots.Select(root =>
				DiscoverAsync(root, access[root], current.Token))).ConfigureAwait(false);
			var discoveredRows = discovered.SelectMany(items => items).ToList();
			var rows = discoveredRows.Select(item => item.Row).ToList();
			var found = discoveredRows.Select(item => item.Repository).OfType<GitRepositoryLocation>().ToArray();
			// The sort restores the stable order the user sees, whatever order
			// the scans finished in.
			var order = scannedRoots.Index().ToDictionary(root => root.Item, root => root.Index, StringComparer.Ordinal);
			Update(() =>
			{
				if (!ReferenceEquals(scan, current))
				{
					return;
				}
				// A worktree under two roots (a workspace folder and its member, both granted) is
				// one row, under the first root.
				repositories = [.. rows.OrderBy(row => order[row.Root])
					.ThenBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)
					.ThenBy(row => row.Worktree, StringComparer.Ordinal)
					.DistinctBy(row => row.Worktree, StringComparer.Ordinal)];
				scanning = false;
				string? chosen = selected;
				// A selection that vanished, or none at all, is replaced using Initial, which
				// reads choices and primary under the same lock.
				if (chosen is null || !repositories.Any(row => row.Worktree == chosen))
				{
					ClearSelection();
					selected = Initial();
				}
			});
			// The scan's own token is used, so a superseded scan stops before replacing the
			// watches.
			await WatchAsync(scannedRoots, found, current.Token).ConfigureAwait(false);
			// The selection the scan kept or chose is read, so its changes and branches show
			// without waiting for a change on disk.
			await ReadSelectedAsync(withBranches: true, current.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested)
		{
		}
		catch (OperationCanceledException) when (current.IsCancellationRequested)
		{
		}
		catch (Exception error) when (IsRefusal(error))
		{
			Update(() =>
			{
				if (!ReferenceEquals(scan, current))
				{
					return;
				}
				scanning = false;
				diagnostic = Describe(error);
			});
		}
	}

	/// <summary>
	/// Chooses the repository to select after a scan, ignoring rows with a diagnostic. For an owner
	/// source it tries the remembered choice, then the deepest worktree containing the primary
	/// root, then the first row found under that root. Otherwise, or if those fail, it takes the
	/// first candidate. With primary /w/app, worktree /w wins over /w/app/sub.
	/// </summary>
	private string? Initial()
	{
		var candidates = repositories.Where(row => row.Diagnostic is null).ToArray();
		if (source is OwnerSource owner)
		{
			if (choices.TryGetValue(owner.OwnerId, out var chosen) && candidates.Any(row => row.Worktree == chosen))
			{
				return chosen;
			}
			if (primary is string root)
			{
				var match = candidates.Where(row => PathContainment.IsWithin(root, row.Worktree))
					.OrderByDescending(row => row.Worktree.Length).FirstOrDefault()
					?? candidates.FirstOrDefault(row => row.Root == root);
				if (match is not null)
				{
					return match.Worktree;
				}
			}
		}
		return candidates.FirstOrDefault()?.Worktree;
	}

	/// <summary>
	/// Walks one root iteratively with an explicit stack. Up to the processor count of directory
	/// listings run at once, alongside any number of probes. A directory holding ".git" is probed,
	/// and its subtree is only walked when no repository is located there. Other directories have
	/// their subdirectories queued.
	/// </summary>
	private async Task<List<(GitRepositoryRow Row, GitRepositoryLocation? Repository)>> DiscoverAsync(
		string root,
		IGitAccess access,
		CancellationToken cancellationToken)
	{
		var application = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
		// A directory reached twice is listed once.
		var visited = new HashSet<string>(StringComparer.Ordinal);
		var rows = new List<(GitRepositoryRow, GitRepositoryLocation?)>();
		async Task<Listing> listAsync(string directory)
		{
			try
			{
				// Task.Run moves the listing onto the thread pool, so the calling loop is never
				// blocked by it.
				return new(directory, await Task.Run(() => application.ListAsync(directory, cancellationToken), cancellationToken).ConfigureAwait(false), null);
			}
			catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
			{
				// Failures come back as a value, so the WhenAny loop below can handle them per
				// directory instead of one throw ending the walk.
				return new(directory, null, failure);
			}
		}
		var pending = new Stack<string>([root]);
		var listings = new List<Task<Listing>>();
		var probes = new List<Task<Probe>>();
		// Ends when nothing is queued and no listing or probe is outstanding.
		while (pending.Count > 0 || listings.Count > 0 || probes.Count > 0)
		{
			cancellationToken.ThrowIfCancellationRequested();
			while (listings.Count < Environment.ProcessorCount && pending.TryPop(out string? directory))
			{
				if (visited.Add(directory))
				{
					listings.Add(listAsync(directory));
				}
			}
			// Sibling subtrees probe in parallel alongside listings instead of
			// creeping through one repository at a time.
			if (listings.Count > 0 || probes.Count > 0)
			{
				var completed = await Task.WhenAny(listings.Cast<Task>().Concat(probes)).ConfigureAwait(false);
				// The two lists hold different task types, so the type test tells a finished
				// listing from a finished probe.
				if (completed is Task<Listing> listing && listings.Remove(listing))
				{
					var read = await listing.ConfigureAwait(false);
					var entries = read.Entries;
					if (entries is null)
					{
						// The root itself unreadable is a failure; a subtree isn't.
						if (read.Directory == root)
						{
							throw new IOException("The selected folder is unavailable.", read.Error);
						}
						// An unreadable subfolder shows as a row with zero counts, no branch and a
						// diagnostic, and the walk goes on elsewhere.
						rows.Add((new(root, read.Directory, Display(root, read.Directory), null, 0, 0, 0, "This folder cannot be read: " + read.Error?.Message), null));
					}
					else if (entries.Any(entry => entry.Name == ".git"))
					{
						probes.Add(ProbeAsync(root, read.Directory, entries, access, cancellationToken));
					}
					else
					{
						PushSubdirectories(entries);
					}
				}
				else
				{
					var probe = (Task<Probe>)completed;
					probes.Remove(probe);
					var found = await probe.ConfigureAwait(false);
					var row = found.Row;
					if (row is not null)
					{
						rows.Add((row, found.Repository));
					}
					if (found.Repository is null)
					{
						PushSubdirectories(found.Entries);
					}
				}
			}
		}
		return rows;

		// Queues subdirectories other than ".git" whose paths are within the root, keeping the
		// walk under the root.
		void PushSubdirectories(IEnumerable<FileEntry> entries)
		{
			foreach (var entry in entries.Where(entry => entry.Kind == FileEntryKind.Directory
				&& entry.Name != ".git"
				&& PathContainment.IsWithin(entry.Path, root)))
			{
				pending.Push(entry.Path);
			}
		}
	}

	/// <summary>
	/// Locates the repository for a directory holding ".git". Access denied gives no row and the
	/// walk descends. IO and not-supported failures give a diagnostic row and the walk descends. A
	/// repository whose worktree is outside the root gives no row and no descent. Otherwise its row
	/// is counted from status.
	/// </summary>
	private async Task<Probe> ProbeAsync(
		string root,
		string directory,
		IReadOnlyList<FileEntry> entries,
		IGitAccess access,
		CancellationToken cancellationToken)
	{
		GitRepositoryLocation? repository;
		try
		{
			repository = await InSlotAsync(() => access.LocateAsync(null, directory, cancellationToken), cancellationToken).ConfigureAwait(false);
		}
		catch (UnauthorizedAccessException)
		{
			return new(null, null, entries);
		}
		catch (Exception failure) when (failure is IOException or NotSupportedException)
		{
			return new(null, new(root, directory, Display(root, directory), null, 0, 0, 0, Describe(failure)), entries);
		}
		if (repository is null || !PathContainment.IsWithin(repository.WorktreePath, root))
		{
			return new(repository, null, entries);
		}
		var row = new GitRepositoryRow(root, repository.WorktreePath, Display(root, repository.WorktreePath), null, 0, 0, 0, null);
		var counted = await RowAsync(access, row, cancellationToken).ConfigureAwait(false);
		return new(repository, counted, entries);
	}

	// Failures become the row's diagnostic rather than a throw.
	private async Task<GitRepositoryRow> RowAsync(IGitAccess access, GitRepositoryRow row, CancellationToken cancellationToken)
	{
		try
		{
			var status = await InSlotAsync(() => access.ReadStatusAsync(null, row.Worktree, cancellationToken), cancellationToken).ConfigureAwait(false);
			return Counted(row, status);
		}
		catch (Exception error) when (IsRefusal(error))
		{
			return row with { Diagnostic = Describe(error) };
		}
	}

	/// <summary>
	/// Fills a row from status. Conflicted paths are left out of Changed and Staged, and each
	/// counts distinct paths. For a.txt M/M, b.txt M/. and c.txt ./M, Changed is 2 (a, c) and
	/// Staged is 2 (a, b). A null status becomes a diagnostic.
	/// </summary>
	private static GitRepositoryRow Counted(GitRepositoryRow row, GitStatusSnapshot? status)
	{
		if (status is null)
		{
			return row with { Diagnostic = "The repository is unavailable." };
		}
		var conflicted = status.Operation?.ConflictedPaths ?? (IReadOnlyList<string>)[];
		return row with
		{
			Branch = status.BranchRef is { } reference ? GitNames.Branch(reference) : "(detached)",
			Changed = status.Changes.Where(change => !conflicted.Contains(change.Path)
				&& change.WorktreeStatus != '.').Select(change => change.Path).Distinct().Count(),
			Staged = status.Changes.Where(change => !conflicted.Contains(change.Path)
				&& change.IndexStatus is not ('.' or '?')).Select(change => change.Path).Distinct().Count(),
			Conflicted = conflicted.Count,
			Diagnostic = null,
		};
	}

	/// <summary>
	/// Marks the current branch by comparing with the status branch ref. A worktree is shown only
	/// for local branches checked out in another worktree. A branch missing from counts gets null
	/// ahead and behind.
	/// </summary>
	private IEnumerable<GitBranchRow> BranchRows() => branchRefs.Select(branch =>
	{
		bool remote = branch.RefName.StartsWith("refs/remotes/", StringComparison.Ordinal);
		string? worktree = remote || branch.CheckedOutWorktree is null || branch.CheckedOutWorktree == selected
			? null : branch.CheckedOutWorktree;
		var (ahead, behind) = counts.GetValueOrDefault(branch.RefName);
		return new GitBranchRow(branch.RefName, GitNames.Branch(branch.RefName), remote, branch.RefName == status?.BranchRef, worktree, ahead, behind);
	});

	// tracked-and-staged covers MM, which appears under both headers so the
	// reviewed set and committable set are each legible.
	private static IEnumerable<GitChangeRow> Rows(GitStatusSnapshot? status, IReadOnlyList<string> conflicts)
	{
		// A null status yields no rows.
		if (status is null)
		{
			yield break;
		}
		// Conflicted paths are excluded here because the snapshot lists them separately; the rest
		// are sorted ordinally by path.
		foreach (var change in status.Changes.Where(change => !conflicts.Contains(change.Path)).OrderBy(change => change.Path, StringComparer.Ordinal))
		{
			if (change.IndexStatus == '?')
			{
				yield return new(change.Path, null, GitChangeKind.Untracked, false);
				continue;
			}
			if (change.IndexStatus != '.')
			{
				// Only the staged row carries the rename's original path, which OpenChangeAsync
				// uses for the HEAD side.
				yield return new(change.Path, change.OriginalPath, Kind(change.IndexStatus), true);
			}
			if (change.WorktreeStatus != '.')
			{
				yield return new(change.Path, null, Kind(change.WorktreeStatus), false);
			}
		}
	}

	/// <summary>
	/// A and C map to Added, D to Deleted and R to Renamed; every other status character maps to
	/// Modified.
	/// </summary>
	private static GitChangeKind Kind(char status) => status switch
	{
		'A' or 'C' => GitChangeKind.Added,
		'D' => GitChangeKind.Deleted,
		'R' => GitChangeKind.Renamed,
		_ => GitChangeKind.Modified,
	};

	/// <summary>
	/// Called under gate. An owner source opens in that owner with the followed session as context.
	/// A picked folder can open only while a session with a project is followed.
	/// </summary>
	private (Guid Session, Guid Project, Guid? Openness)? OpenTarget() => source switch
	{
		OwnerSource owner => (owner.OwnerId, owner.ProjectId, followed),
		FolderSource when followed is Guid session && followedProject is Guid project => (session, project, session),
		_ => null,
	};

	/// <summary>
	/// Deepest repository without a diagnostic whose worktree contains the path: for /w/lib/x.cs
	/// with worktrees /w and /w/lib, it returns /w/lib.
	/// </summary>
	private GitRepositoryRow? Containing(string path)
	{
		lock (gate)
		{
			return repositories.Where(row => row.Diagnostic is null && PathContainment.IsWithin(path, row.Worktree))
				.OrderByDescending(row => row.Worktree.Length).FirstOrDefault();
		}
	}

	/// <summary>
	/// Null when nothing is selected, the selected row is gone, or its root has no access, for
	/// example when Git is unavailable.
	/// </summary>
	private Call? Selected()
	{
		lock (gate)
		{
			string? worktree = selected;
			if (worktree is not null && repositories.FirstOrDefault(row => row.Worktree == worktree) is { } row
				&& accesses.TryGetValue(row.Root, out var access))
			{
				return new(row.Root, worktree, access);
			}
			return null;
		}
	}

	private GitHistoryShown? History()
	{
		lock (gate)
		{
			return fileHistory;
		}
	}

	/// <summary>
	/// Reads one page of branch history. The first page starts from the ref, later pages from the
	/// resolved oid. It publishes only while the same worktree and branch are shown; skip 0
	/// replaces the list and any other skip appends. Ids are shortened to seven characters.
	/// </summary>
	private async Task ReadBranchHistoryAsync(Call call, string refName, string? resolved, int skip, CancellationToken cancellationToken)
	{
		try
		{
			var page = await InSlotAsync(
				() => call.Git.ReadHistoryAsync(null, new(call.Worktree, resolved ?? refName, [], PageSize, skip), cancellationToken),
				cancellationToken).ConfigureAwait(false);
			Update(() =>
			{
				if (selected != call.Worktree || browsedBranch != refName)
				{
					return;
				}
				branchHistoryOid = page.ResolvedOid;
				branchHistory =
				[
					.. skip == 0 ? [] : branchHistory,
					.. page.Commits.Select(commit => new GitCommitRow(
						commit.Oid, commit.Oid[..7], commit.Subject, commit.AuthorName, commit.AuthorTime)),
				];
				branchHistoryHasMore = page.HasMore;
			});
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (GitOperationException failure) when (failure.Failure == GitFailure.RevisionNotFound)
		{
			Update(() => diagnostic = NoCommits);
		}
		catch (Exception error) when (IsRefusal(error))
		{
			Update(() => diagnostic = Describe(error));
		}
	}

	/// <summary>
	/// Reads one page of a file's history. It publishes only while the same worktree and path are
	/// shown, replacing the rows for skip 0 and appending otherwise, and records the resolved oid
	/// for later pages.
	/// </summary>
	private async Task ReadFileHistoryAsync(Call call, string path, string revision, int skip, CancellationToken cancellationToken)
	{
		try
		{
			// Later pages pass the resolved oid instead of HEAD, so they stay on the same commit.
			var page = await InSlotAsync(
				() => call.Git.ReadFileHistoryAsync(null, new(call.Worktree, revision, path, PageSize, skip), cancellationToken),
				cancellationToken).ConfigureAwait(false);
			Update(() =>
			{
				if (selected != call.Worktree || fileHistory?.Path != path)
				{
					return;
				}
				var rows = page.Versions.Select(version => new GitHistoryRow(
					version.Commit.Oid, version.Commit.Oid[..7], version.Commit.Subject, version.Commit.AuthorName, version.Commit.AuthorTime, version.Path));
				// fileHistory cannot be null here: the path check above already matched it.
				fileHistory = new(path, page.ResolvedOid,
					new ShownList<GitHistoryRow>(skip == 0 ? rows : fileHistory!.Rows.Concat(rows)), page.HasMore);
			});
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (GitOperationException failure) when (failure.Failure == GitFailure.RevisionNotFound)
		{
			Update(() => diagnostic = NoCommits);
		}
		catch (Exception error) when (IsRefusal(error))
		{
			Update(() => diagnostic = Describe(error));
		}
	}

	/// <summary>
	/// Publishes a placeholder for the new document under a fresh revision, then reads it; the
	/// placeholder shows the file name and extension until the read lands.
	/// </summary>
	private async Task OpenDocumentAsync(GitDocumentRequest request, CancellationToken cancellationToken)
	{
		long revision = 0;
		string full = Combine(request.Worktree, request.Path);
		Update(() =>
		{
			// Before the read, so its own completion check accepts it.
			revision = ++documentRevision;
			document = new GitDocumentShown(request, Path.GetFileName(full), full, null, null, string.Empty, null, Path.GetExtension(full).ToLowerInvariant(), null, true);
		});
		await ReadDocumentAsync(request, revision, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Reloads the open document after an action. It skips when no document is open or it is still
	/// loading, since the first read is then still in flight.
	/// </summary>
	private async Task RereadDocumentAsync(CancellationToken cancellationToken)
	{
		GitDocumentShown? request;
		long revision;
		lock (gate)
		{
			request = document;
			revision = documentRevision;
		}
		if (request is null || request.Loading)
		{
			return;
		}
		await ReadDocumentAsync(request.Request, revision, cancellationToken).ConfigureAwait(false);
	}

	// The revision is re-checked on completion, so a superseded read never
	// replaces a newer document.
	private async Task ReadDocumentAsync(GitDocumentRequest request, long revision, CancellationToken cancellationToken)
	{
		IGitAccess? access;
		lock (gate)
		{
			// No access means Git became unavailable for that root; the shown document is left as
			// it is.
			access = accesses.GetValueOrDefault(request.Root);
		}
		if (access is null)
		{
			return;
		}
		try
		{
			var application = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
			// Failures other than cancellation propagate to the caller; in MutateAsync, refusals
			// among them become the diagnostic.
			var read = await GitDocumentReader.ReadAsync(request, access, application, null!, cancellationToken).ConfigureAwait(false);
			Update(() =>
			{
				// The request is compared too, so a read finishing after another document was
				// opened at the same revision is still rejected.
				if (revision == documentRevision && document?.Request == request)
				{
					document = read;
				}
			});
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
	}

	/// <summary>
	/// Must run under gate. It bumps documentRevision as well, so reads started for the old
	/// selection cannot publish.
	/// </summary>
	private void ClearSelection()
	{
		selected = null;
		status = null;
		branchRefs = [];
		counts = new(StringComparer.Ordinal);
		historyOf = null;
		browsedBranch = null;
		branchHistoryOid = null;
		branchHistory = [];
		branchHistoryHasMore = false;
		fileHistory = null;
		document = null;
		documentRevision++;
	}

	/// <summary>
	/// The single path for state changes. It applies the change and rebuilds the snapshot under
	/// gate, and raises Changed after leaving the lock, so handlers can call back into this class.
	/// After disposal it does nothing.
	/// </summary>
	private void Update(Action change)
	{
		bool notify;
		lock (gate)
		{
			if (disposed)
			{
				return;
			}
			change();
			var shown = Snapshot();
			notify = shown != Shown;
			if (notify)
			{
				Shown = shown;
			}
		}
		if (notify)
		{
			Changed?.Invoke();
		}
	}

	/// <summary>
	/// Builds the snapshot from current fields; the conflicted paths both filter the change rows
	/// and appear as their own list.
	/// </summary>
	private GitWorkspaceShown Snapshot()
	{
		var conflicted = status?.Operation?.ConflictedPaths ?? (IReadOnlyList<string>)[];
		return new(source, scanning, new ShownList<string>(roots), new ShownList<GitRepositoryRow>(repositories), selected,
			new ShownList<GitChangeRow>(Rows(status, conflicted)), new ShownList<GitBranchRow>(BranchRows()),
			historyOf, browsedBranch, new ShownList<GitCommitRow>(branchHistory), branchHistoryHasMore,
			fileHistory, commitMessage, status?.Operation?.Kind, new ShownList<string>(conflicted),
			runningAction, diagnostic, document, followed);
	}

	/// <summary>
	/// Replaces all watches: each root is watched recursively, plus every Git and common directory
	/// lying outside the roots, each once. Each change runs WatchedChangeAsync with the stop token,
	/// so a watch event is not tied to the scan that created it.
	/// </summary>
	private async Task WatchAsync(IReadOnlyList<string> watchedRoots, IReadOnlyList<GitRepositoryLocation> found, CancellationToken cancellationToken)
	{
		await watchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			foreach (var watch in watches)
			{
				await watch.DisposeAsync().ConfigureAwait(false);
			}
			watches.Clear();
			var application = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
			// A Git directory outside every watched root needs a watch of its own.
			IEnumerable<string> directories = watchedRoots.Concat(found
				.SelectMany(repository => new[] { repository.GitDirectory, repository.CommonDirectory })
				.Where(directory => !watchedRoots.Any(root => PathContainment.IsWithin(directory, root)))
				.Distinct(StringComparer.Ordinal));
			var created = new List<PathWatch>();
			foreach (string directory in directories)
			{
				created.Add(await PathWatch.CreateAsync(application, new FileWatchRequest(directory, FileWatchKind.Directory, true),
					_ => WatchedChangeAsync(stop.Token), cancellationToken).ConfigureAwait(false));
			}
			// Added only after every watch has been created.
			watches.AddRange(created);
		}
		finally
		{
			watchGate.Release();
		}
	}

	/// <summary>
	/// Recounts every row after a change on disk and publishes only if no scan has replaced the
	/// repository list meanwhile. Rows with a diagnostic and no branch, such as unreadable folders,
	/// are not retried, while a row that once read a branch is retried. It then rereads the
	/// selection.
	/// </summary>
	private async Task WatchedChangeAsync(CancellationToken cancellationToken)
	{
		Dictionary<string, IGitAccess> access;
		IReadOnlyList<GitRepositoryRow> rows;
		lock (gate)
		{
			access = accesses;
			rows = repositories;
		}
		var counted = await Task.WhenAll(rows.Select(row =>
			(row.Diagnostic is null || row.Branch is not null) && access.TryGetValue(row.Root, out var repositoryAccess)
				? RowAsync(repositoryAccess, row, cancellationToken)
				: Task.FromResult(row))).ConfigureAwait(false);
		Update(() =>
		{
			// Reference equality is enough: each scan publishes a new list, so an unchanged
			// reference means no rescan happened in between.
			if (!ReferenceEquals(repositories, rows))
			{
				return;
			}
			repositories = counted;
		});
		await ReadSelectedAsync(withBranches: true, cancellationToken).ConfigureAwait(false);
	}

	private async Task ReleaseWatchesAsync()
	{
		// Takes no token, so it waits for any WatchAsync in progress to finish before releasing
		// its watches.
		await watchGate.WaitAsync().ConfigureAwait(false);
		try
		{
			foreach (var watch in watches)
			{
				await watch.DisposeAsync().ConfigureAwait(false);
			}
			watches.Clear();
		}
		finally
		{
			watchGate.Release();
		}
	}
}
