/*
 * Keeps the one file the viewer shows and serialises the loads of it. OpenAsync, RefreshAsync,
 * UnlockAsync, SelectViewerAsync and ResumeAsync all go through Start, which cancels the previous
 * load, claims a new revision number and runs RunAsync on the thread pool. RunAsync loads the
 * document, may save the viewer choice and replace the file watch, then publishes the result only
 * if the revision it claimed is still current. The snapshot, revision and pending load are guarded
 * by gate; PDFs are disposed outside the lock once no snapshot holds them, and Changed fires after
 * the snapshot changes. SuspendAsync frees the document and watch but remembers the request for
 * ResumeAsync, and DisposeAsync cancels and awaits the loads still running.
 */
using Taldenix.Agent.Plugins.Shared;
using Taldenix.Agent.Sdk;
using Taldenix.FileViewer.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace Taldenix.Agent.Plugins.FileViewer;

/// <summary>Opening, refreshing and releasing the shown file. Revisions discard stale completions.</summary>
public sealed class FileViewerState(
	DocumentLoader loader,
	ViewerPreferences preferences,
	CancellationToken lifetime = default) : IAsyncDisposable {
	private DocumentLoader loader = loader;
	private ViewerPreferences preferences = preferences;
	private readonly object gate = new();
	/// <summary>
	/// Every load's token is linked to this source in Start, so cancelling it in DisposeAsync
	/// aborts all running loads at once.
	/// </summary>
	private readonly CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
	/// <summary>
	/// Serialises disposal of the file watch between SuspendAsync and DisposeAsync.
	/// </summary>
	private readonly SemaphoreSlim watchGate = new(1);
	/// <summary>
	/// Loads still running; SuspendAsync and DisposeAsync copy this set to wait for them, and each
	/// task removes itself when it finishes.
	/// </summary>
	private readonly HashSet<Task> operations = [];
	/// <summary>
	/// Cancellation for the newest load; it is cancelled when a newer one starts and cleared only
	/// by the load that owns it.
	/// </summary>
	private CancellationTokenSource? pending;
	private PathWatch? watch;
	private ViewerSnapshot snapshot = new(null, false, null, 0);
	/// <summary>
	/// Serves as both the snapshot revision and a staleness check: if open A claims 5 and open B
	/// then claims 6, A's result is dropped when it finishes because 5 is no longer current.
	/// </summary>
	private long revision;
	private bool disposed;
	/// <summary>
	/// False while suspended; failed or cancelled loads and watch callbacks leave the snapshot
	/// alone unless this is set.
	/// </summary>
	private volatile bool attached;
	/// <summary>
	/// Request kept across a suspend, with its mode pinned to the viewer that was shown, so
	/// ResumeAsync can reopen it.
	/// </summary>
	private FileOpenRequest? lastRequest;

	public ViewerSnapshot Current {
		get {
			lock (gate) {
				return snapshot;
			}
		}
	}

	/// <summary>
	/// Raised outside the lock, and may come from a thread-pool thread because loads run through
	/// Task.Run.
	/// </summary>
	public event Action? Changed;

	public Task<OpenResult> OpenAsync(FileOpenRequest request, CancellationToken cancellationToken = default) =>
		Start(request, true, false, cancellationToken);

	/// <summary>
	/// Rereads the shown file with its mode pinned to the current viewer and its PDF password
	/// reused; it keeps the old content on failure and never sets Loading, so the view stays
	/// visible during the reread.
	/// </summary>
	public Task<OpenResult> RefreshAsync(CancellationToken cancellationToken = default) {
		LoadedDocument? open = Current.Document;
		return open is null
			? Task.FromResult(new OpenResult(false, "No file is open.", null, null))
			: Start(open.Request with { Mode = ModeFor(open.ViewerId) }, false, true, cancellationToken, null,
				open.Pdf?.Document?.Password, refresh: true);
	}

	/// <summary>
	/// Because a password is passed, RunAsync rethrows failures and cancellation to this caller
	/// instead of writing them into the snapshot.
	/// </summary>
	public Task<OpenResult> UnlockAsync(string password, CancellationToken cancellationToken = default) {
		LoadedDocument? open = Current.Document;
		return open?.Pdf is null
			? Task.FromResult(new OpenResult(false, "No PDF is open.", null, null))
			: Start(open.Request, false, true, cancellationToken, password: password);
	}

	public Task<OpenResult> SelectViewerAsync(string id, CancellationToken cancellationToken = default) {
		LoadedDocument? open = Current.Document;
		if (open is null || id is not ("source" or "preview") ||
			id == "preview" && PreviewKinds.Of(open.Context.File.Path) is null)
			return Task.FromResult(new OpenResult(false, "No eligible viewer.", null, null));
		// The choice is persisted through preferences only for non-PDF files; for a PDF, save
		// stays null.
		string? save = PreviewKinds.Of(open.Context.File.Path) == PreviewKind.Pdf ? null : id;
		return Start(open.Request with { Mode = ModeFor(id) }, false, true, cancellationToken, save);
	}

	static FileViewMode ModeFor(string id) => id switch {
		"source" => FileViewMode.Source,
		"preview" => FileViewMode.Preview,
		_ => throw new ArgumentException("Unknown viewer.", nameof(id))
	};

	public void Navigate(int line) {
		lock (gate) {
			if (snapshot.Loading || snapshot.Document is not { } open) return;
			int target = Math.Clamp(line, 1, Math.Max(1, open.Context.Content?.Lines.Count ?? 1));
			snapshot = snapshot with {
				Document = open with { Context = open.Context with { TargetLine = target } },
				Revision = ++revision
			};
		}
		Changed?.Invoke();
	}

	Task<OpenResult> Start(
		FileOpenRequest request,
		bool replaceWatch,
		bool retainOnFailure,
		CancellationToken cancellationToken,
		string? saveViewer = null,
		string? password = null,
		bool refresh = false) {
		lock (gate) {
			if (disposed)
				return Task.FromResult(new OpenResult(false, "File Viewer has stopped.", null, null));
			// If the cancelled load finishes anyway, the revision check in RunAsync still discards
			// its result.
			pending?.Cancel();
			CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellationToken);
			pending = cancellation;
			long operation = ++revision;
			// A refresh leaves Loading clear so the current document stays on screen.
			if (!refresh)
				snapshot = snapshot with { Loading = true, Error = null, Revision = operation };
			Task<OpenResult> work = Task.Run(() => RunAsync(request, replaceWatch, retainOnFailure, operation, cancellation, saveViewer, password, refresh),
				CancellationToken.None);
			// The task is added before the continuation is attached, so its removal can never run
			// ahead of its insertion.
			operations.Add(work);
			_ = work.ContinueWith(done => { lock (gate) operations.Remove(done); }, CancellationToken.None,
				TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
			return work;
		}
	}

	async Task<OpenResult> RunAsync(
		FileOpenRequest request,
		bool replaceWatch,
		bool retainOnFailure,
		long operation,
		CancellationTokenSource cancellation,
		string? saveViewer,
		string? password,
		bool refresh) {
		OpenPdf? previous = null;
		try {
			LoadedDocument next = await loader.LoadAsync(request, password, cancellation.Token).ConfigureAwait(false);
			if (saveViewer is not null) await preferences.SaveAsync(next.Context.File.Path, saveViewer, cancellation.Token).ConfigureAwait(false);
			IFileScope? readScope = null;
			// Only opens and resumes replace the watch, and its callback rereads the newly loaded
			// file; the watch is assigned before the revision check below.
			if (replaceWatch) {
				readScope = await loader.ScopeAsync(request.Origin, cancellation.Token).ConfigureAwait(false)
					?? throw new IOException("The original file workspace is unavailable.");
				watch = await PathWatch.CreateAsync(readScope, new FileWatchRequest(next.Context.File.Path, FileWatchKind.File),
					token => RefreshWatchedAsync(next.Context.File, token), cancellation.Token).ConfigureAwait(false);
			}

			lock (gate) {
				// A later revision bump means this result is stale, so it takes the cancelled
				// path.
				if (operation != revision)
					throw new OperationCanceledException();
				attached = true;
				lastRequest = next.Request with { Mode = ModeFor(next.ViewerId) };
				// The old PDF is disposed only when the new document does not reuse the same
				// instance.
				previous = Dropped(snapshot.Document, next);
				snapshot = new ViewerSnapshot(next, false, null, operation);
			}
			if (previous is not null)
				await previous.DisposeAsync().ConfigureAwait(false);
			previous = null;
			Changed?.Invoke();
			return new OpenResult(true, null, request.Path, null);
		} catch (OperationCanceledException) {
			// With a password the caller handles cancellation itself, and the snapshot is left
			// unchanged.
			if (password is not null) throw;
			// Only the current, attached load clears Loading; a superseded load must not touch the
			// newer state.
			lock (gate) if (attached && operation == revision) {
					snapshot = snapshot with { Loading = false, Revision = ++revision };
				}
			Changed?.Invoke();
			return new OpenResult(false, null, request.Path, null);
		} catch (Exception exception) when (exception is not OutOfMemoryException) {
			if (password is not null) throw;
			Exception failure = exception;
			OpenPdf? dropped = null;
			lock (gate) {
				if (attached && operation == revision) {
					// When retaining, the shown document stays with a prefixed error; otherwise
					// the document and its PDF are dropped and only the error is shown.
					dropped = retainOnFailure ? null : Dropped(snapshot.Document, null);
					snapshot = retainOnFailure && snapshot.Document is { } shown
						? new ViewerSnapshot(shown, false,
							"Refresh failed; showing the last content. " + failure.Message, ++revision)
						: new ViewerSnapshot(null, false, failure.Message, ++revision);
				}
			}
			if (dropped is not null) await dropped.DisposeAsync().ConfigureAwait(false);
			Changed?.Invoke();
			return new OpenResult(false, failure.Message, request.Path, null);
		} finally {
			lock (gate) {
				// A newer load may already own pending, so it is cleared only while it is still
				// this load's source.
				if (ReferenceEquals(pending, cancellation)) {
					pending = null;
				}
			}
		}
	}

	static bool Shows(LoadedDocument shown, LoadedDocument read) =>
		shown.Pdf is null && read.Pdf is null && shown.Context.File == read.Context.File &&
		shown.ViewerId == read.ViewerId && shown.Note == read.Note &&
		shown.Context.TargetLine == read.Context.TargetLine &&
		shown.Context.LanguageHint == read.Context.LanguageHint &&
		shown.Context.Content?.Text == read.Context.Content?.Text;

	/// <summary>
	/// Returns the PDF that before holds and after does not share by reference, which is the one to
	/// dispose; returns null when there is none or it carries over.
	/// </summary>
	static OpenPdf? Dropped(LoadedDocument? before, LoadedDocument? after) {
		OpenPdf? previous = before?.Pdf?.Document;
		return previous is null || ReferenceEquals(previous, after?.Pdf?.Document) ? null : previous;
	}

	/// <summary>Fires when granted content changes; rereads only while present, so it cannot resurrect a closed tab.</summary>
	Task RefreshWatchedAsync(FileIdentity file, CancellationToken cancellationToken) {
		lock (gate) {
			if (!attached || snapshot.Loading || snapshot.Document?.Context.File != file)
				return Task.CompletedTask;
			// RefreshAsync and Start take gate again, which works because the lock is reentrant
			// for the thread holding it.
			return RefreshAsync(cancellationToken);
		}
	}

	/// <summary>
	/// Does nothing when disposed or already attached; otherwise it reattaches and reopens the
	/// shown document or the request saved by SuspendAsync, recreating the watch and keeping
	/// content on failure.
	/// </summary>
	public async Task ResumeAsync(CancellationToken cancellationToken) {
		Task<OpenResult>? resume;
		lock (gate) {
			if (disposed || attached) return;
			attached = true;
			LoadedDocument? current = snapshot.Document;
			FileOpenRequest? reopen = current is { } shown
				? shown.Request with { Mode = ModeFor(shown.ViewerId) }
				: lastRequest;
			resume = reopen is null ? null
				: Start(reopen, true, true, cancellationToken);
		}
		if (resume is not null)
			await resume.ConfigureAwait(false);
	}

	public async Task SuspendAsync() {
		Task[] pendingTasks;
		OpenPdf? released;
		lock (gate) {
			if (disposed) return;
			// A suspend drops the PDF buffer and stops the watcher.
			attached = false;
			if (snapshot.Document is { } open)
				lastRequest = open.Request with { Mode = ModeFor(open.ViewerId) };
			// Cancelling and bumping the revision make any in-flight load stale, so it cannot
			// publish after the snapshot is cleared.
			pending?.Cancel();
			revision++;
			released = Dropped(snapshot.Document, null);
			snapshot = new ViewerSnapshot(null, false, null, revision);
			pendingTasks = operations.ToArray();
		}
		if (released is not null) await released.DisposeAsync().ConfigureAwait(false);
		// Waiting for the loads first means a watch assigned by a running open is already in place
		// when it is disposed below.
		await Task.WhenAll(pendingTasks).ConfigureAwait(false);
		await watchGate.WaitAsync().ConfigureAwait(false);
		try {
			if (watch is not null) {
				await watch.DisposeAsync().ConfigureAwait(false);
				watch = null;
			}
		} finally {
			watchGate.Release();
		}
		Changed?.Invoke();
	}

	public async ValueTask DisposeAsync() {
		Task[] pendingTasks;
		OpenPdf? current;
		lock (gate) {
			if (disposed) return;
			disposed = true;
			// Bumping the revision makes running loads discard their results, and disposed makes
			// Start refuse new ones.
			revision++;
			pendingTasks = operations.ToArray();
			current = Dropped(snapshot.Document, null);
		}
		// Cancelling stop cancels every load's linked token; stop itself is disposed only after
		// those loads have finished.
		await stop.CancelAsync().ConfigureAwait(false);
		await Task.WhenAll(pendingTasks).ConfigureAwait(false);
		if (current is not null)
			await current.DisposeAsync().ConfigureAwait(false);
		await watchGate.WaitAsync().ConfigureAwait(false);
		try {
			if (watch is not null) {
				await watch.DisposeAsync().ConfigureAwait(false);
				watch = null;
			}
		} finally {
			watchGate.Release();
		}
		stop.Dispose();
		Changed = null;
	}
}
