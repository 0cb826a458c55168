namespace Taldenix.Search.Service.Sources;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Storage;

/// <summary>Links queued message attachments to the file records of their originals.</summary>
internal sealed class AttachmentLinker
{
	private StoreDatabase database;
	private ISourceFileSystem files;

	/// <summary>Creates the linker over the store and the source file system.</summary>
	/// <param name="database">The backing store.</param>
	/// <param name="files">The source file system, for probing and reading originals.</param>
	public AttachmentLinker(StoreDatabase database, ISourceFileSystem files)
	{
		this.database = database;
		this.files = files;
	}

	/// <summary>Raised after a drain that processed anything.</summary>
	internal Action Linked { get; set; }

	/// <summary>Processes queued attachments until the queue is empty.</summary>
	/// <param name="token">Cancels between links.</param>
	/// <returns>True when any queued entry was processed.</returns>
	internal async Task<bool> DrainAsync(CancellationToken token)
	{
		bool linked = false;
		// Each pass removes one queue row or returns false, so the loop ends once the queue is
		// empty; a storage failure throws out of the drain before Linked is raised.
		while (await this.LinkNextAsync(token).ConfigureAwait(false))
		{
			linked = true;
		}

		// Listeners hear only about drains that did work, not about empty polls.
		if (linked)
		{
			this.Linked?.Invoke();
		}

		return linked;
	}

	/// <summary>Processes the first queued attachment; false when nothing is waiting.</summary>
	/// <param name="token">Cancels between links.</param>
	/// <returns>True when one entry was processed.</returns>
	private async Task<bool> LinkNextAsync(CancellationToken token)
	{
		StoreRow queued;
		StoreRow existing = null;
		StoreTransaction db = await this.database.ReadAsync(token).ConfigureAwait(false);
		IReadOnlyList<string> roots;
		try
		{
			// The queue is taken in NodeId, Position order, one row at a time. The left joins keep
			// a queued entry even when it has no preview link or preview record, so PreviewId and
			// Original can come back null.
			queued = await db.OneAsync(
				"SELECT q.NodeId,q.Position,l.PreviewId,p.Name,COALESCE(p.SourcePath,p.SnapshotPath) AS \"Original\"\nFROM (SELECT NodeId,Position FROM attachment_queue ORDER BY NodeId,Position LIMIT 1) q\nLEFT JOIN history_preview_links l ON l.NodeId=q.NodeId AND l.Position=q.Position\nLEFT JOIN preview_records p ON p.Id=l.PreviewId").ConfigureAwait(false);
			if (queued is null)
			{
				return false;
			}

			string original = queued.Text("Original");
			if (original is not null)
			{
				// A lookup made here lets the file probe and capture below be skipped when the
				// original already has a record.
				existing = await this.FindAsync(db, original).ConfigureAwait(false);
			}

			List<StoreRow> sourceRows =
				await db.RowsAsync("SELECT RootPath FROM sources WHERE Kind=0 AND Draft=false AND RootPath IS NOT NULL").ConfigureAwait(false);
			roots = sourceRows.Select(row => row.Text("RootPath")).ToArray();
		}
		finally
		{
			// The read transaction is closed before probing and reading the original, so no store
			// transaction stays open across file-system work.
			await db.DisposeAsync();
		}

		Guid node = queued.Id("NodeId");
		int position = (int)queued.Number("Position");
		string path = queued.Text("Original");
		CapturedFile content = null;
		string root = null;
		// The probe and capture run outside any transaction; the write below checks again and runs
		// the lookup again, because the store may have changed meanwhile.
		if (path is not null && existing is null)
		{
			PathProbe probe = await this.files.ProbeAsync(path, token).ConfigureAwait(false);
			SourcePath observed = probe.Path;
			if ((observed is not null) && (observed.Kind == SourceEntryKind.File))
			{
				// The probed locator replaces the recorded path, so the record stores the path as
				// the file system reports it.
				path = observed.Locator;
				// The longest containing root is the innermost source. For roots "/a" and "/a/b"
				// and the file "/a/b/c.txt", "/a/b" wins.
				root = roots.Where(candidate => this.files.Contains(candidate, observed.Locator))
					.MaxBy(candidate => candidate.Length);
				try
				{
					content = await SourceCapture.ReadAsync(
							this.files,
							observed,
							Path.GetFileName(observed.Locator),
							token)
						.ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SourceChangedException)
				{
					// Unreadable between the probe and the capture: recorded without content.
					content = null;
				}
			}
		}

		// Everything from the recheck to the dequeue commits together, so a failure leaves the
		// entry queued for the next drain.
		StorageError error =
			(await this.database.WriteAsync<bool>(
					async c =>
				{
					// The entry may have been taken off the queue since the read; it then counts
					// as processed and nothing is written.
					if (await c.OneAsync(
							"SELECT 1 AS \"Queued\" FROM attachment_queue WHERE NodeId=@p0 AND Position=@p1",
							node,
							position)
						.ConfigureAwait(false) is null)
					{
						return true;
					}

					// An entry with no original path or no preview link is only dequeued.
					if (path is not null)
					{
						Guid? previewId = queued.OptionalId("PreviewId");
						if (previewId.HasValue)
						{
							Guid preview = previewId.GetValueOrDefault();
							// This lookup repeats the earlier one inside the write, so a record
							// inserted since then is reused rather than duplicated.
							StoreRow hit = await this.FindAsync(c, path).ConfigureAwait(false);
							Guid file;
							bool missing;
							if (hit is not null)
							{
								file = hit.Id("RecordId");
								missing = hit.Flag("Missing");
							}
							else
							{
								// A root that no longer resolves to a source leaves the record
								// sourceless, named by its bare file name.
								Guid? source = root is null ? null : (await c
										.OneAsync("SELECT Id FROM sources WHERE RootPath=@p0 AND Kind=0 AND Draft=false", root)
										.ConfigureAwait(false))?.Id("Id");
								string rel = source is null ? Path.GetFileName(path) : this.files.RelativeName(root, path);
								file = await FileRecords.InsertAsync(
										c,
										new FileLocation(SourceId: source, Path: path, RelativePath: rel),
										queued.Text("Name"),
										content)
									.ConfigureAwait(false);
								// A new record counts as missing when capture failed or never ran,
								// so its previews are closed below.
								missing = content is null;
							}

							// ON CONFLICT DO NOTHING leaves an existing link for this message
							// position unchanged.
							await c.ExecuteAsync(
									"INSERT INTO message_attachments(MessageId,Position,PreviewId,FileId) VALUES(@p0,@p1,@p2,@p3) ON CONFLICT DO NOTHING",
									node,
									position,
									preview,
									file)
								.ConfigureAwait(false);
							// Marking runs after the link insert because MarkMissingAsync finds
							// previews through message_attachments.
							if (missing)
							{
								await FileRecords.MarkMissingAsync(c, file).ConfigureAwait(false);
							}
						}
					}

					await c.ExecuteAsync("DELETE FROM attachment_queue WHERE NodeId=@p0 AND Position=@p1", node, position).ConfigureAwait(false);
					c.SearchChanged = true;
					return true;
				},
					token,
					"LinkNextAsync")
				.ConfigureAwait(false))
			.Error;
		if (error is not null)
		{
			throw new StorageFailure(error);
		}

		return true;
	}

	/// <summary>Finds the stored reference an original resolves to: a file record under a linked worktree first, then an exact path match.</summary>
	/// <param name="db">The store, already being read.</param>
	/// <param name="path">The original's absolute path.</param>
	/// <returns>The matching `files` row, or null.</returns>
	private async Task<StoreRow> FindAsync(StoreTransaction db, string path)
	{
		// Worktree membership is tried first: files under a linked worktree are matched by
		// relative path within the innermost worktree, and an exact path match is the fallback.
		StoreRow current = default;
		StoreRow worktree = (await db.RowsAsync("SELECT Id,Path FROM git_worktrees")
				.ConfigureAwait(false))
			.Where(row => this.files.Contains(row.Text("Path"), path)).MaxBy(row => row.Text("Path").Length);
		bool found = worktree is not null;
		if (found)
		{
			current = await db.OneAsync(
					"SELECT f.RecordId,f.Missing FROM worktree_files w JOIN files f ON f.RecordId=w.FileId\nWHERE w.WorktreeId=@p0 AND f.RelativePath=@p1",
					worktree.Id("Id"),
					this.files.RelativeName(worktree.Text("Path"), path))
				.ConfigureAwait(false);
			found = current is not null;
		}

		if (found)
		{
			return current;
		}

		// The digest comparison narrows the search, and the Path equality then settles digest
		// collisions. Worktree-owned rows are excluded from this fallback.
		return await db.OneAsync(
				"SELECT RecordId,Missing FROM files WHERE memory.path_digest(Path)=memory.path_digest(@p0) AND Path=@p0 AND WorktreeId IS NULL",
				path)
			.ConfigureAwait(false);
	}

	/// <summary>Lists the directories to watch: the attachments folder and the parents of recorded originals outside every source.</summary>
	/// <param name="token">Cancellation.</param>
	/// <returns>The observation targets.</returns>
	internal async Task<IReadOnlyList<WatchTarget>> WatchTargetsAsync(CancellationToken token)
	{
		StoreTransaction db = await this.database.ReadAsync(token).ConfigureAwait(false);
		string attachments;
		List<string> parents;
		try
		{
			StoreRow identity = await db.OneAsync("SELECT AttachmentsFolder FROM store_identity").ConfigureAwait(false);
			attachments = identity?.Text("AttachmentsFolder");
			List<StoreRow> rows =
				await db.RowsAsync("SELECT Path FROM files WHERE SourceId IS NULL AND Path IS NOT NULL AND WorktreeId IS NULL AND Missing=false").ConfigureAwait(false);
			// Two originals in the same folder give one parent. Comparison is ordinal, so parents
			// that differ only in case stay separate.
			parents = rows.Select(row => Path.GetDirectoryName(row.Text("Path"))).Distinct(StringComparer.Ordinal)
				.ToList();
		}
		finally
		{
			await db.DisposeAsync();
		}

		List<WatchTarget> targets = new ();
		// The attachments folder is added first and flagged true, so parents inside it are covered
		// by it.
		if ((attachments is not null) && (await this.ExistsAsync(attachments, token).ConfigureAwait(false)))
		{
			targets.Add(new WatchTarget(attachments, true));
		}

		// Targets are checked in list order, so a parent that lies inside a later, wider parent is
		// still added.
		foreach (string parent in parents)
		{
			// A parent inside an already watched target is skipped.
			if (targets.Any(target => this.files.Contains(target.Locator, parent)))
			{
				continue;
			}

			// Only existing directories are watched.
			if (await this.ExistsAsync(parent, token).ConfigureAwait(false))
			{
				targets.Add(new WatchTarget(parent, false));
			}
		}

		return targets;
	}

	/// <summary>Whether a directory exists on the source file system.</summary>
	/// <param name="directory">The directory to test.</param>
	/// <param name="token">Cancellation.</param>
	/// <returns>True when it exists.</returns>
	private async Task<bool> ExistsAsync(string directory, CancellationToken token)
	{
		PathProbe probe = await this.files.ProbeAsync(directory, token).ConfigureAwait(false);
		return probe.Path?.Kind == SourceEntryKind.Directory;
	}

	/// <summary>Closes recorded originals outside every source that have vanished or are no longer files.</summary>
	/// <remarks>Each one still present in the store goes through <see cref="FileRecords.LostAsync"/>: linked, it becomes `missing`; unlinked, it is deleted.</remarks>
	/// <param name="token">Cancels between reads.</param>
	internal async Task CheckOriginalsAsync(CancellationToken token)
	{
		// Only sourceless, non-worktree, present rows are checked here; sourced and worktree files
		// are left to other code.
		StoreTransaction db = await this.database.ReadAsync(token).ConfigureAwait(false);
		List<(Guid, string)> outside;
		try
		{
			List<StoreRow> rows =
				await db.RowsAsync(
						"SELECT RecordId,Path FROM files WHERE SourceId IS NULL AND Path IS NOT NULL AND WorktreeId IS NULL AND Missing=false")
					.ConfigureAwait(false);
			outside = rows.Select(row => (row.Id("RecordId"), row.Text("Path"))).ToList();
		}
		finally
		{
			await db.DisposeAsync();
		}

		List<Guid> lost = new ();
		foreach ((Guid id, string path) in outside)
		{
			PathProbe probe = await this.files.ProbeAsync(path, token).ConfigureAwait(false);
			// A probe in any state other than Missing that also returns no path is not counted as
			// lost, so an unclear probe keeps the record.
			if ((probe.State == PathProbeState.Missing) || (probe.Path is not null && probe.Path.Kind != SourceEntryKind.File))
			{
				lost.Add(id);
			}
		}

		if (lost.Count == 0)
		{
			return;
		}

		StorageError error =
			(await this.database.WriteAsync<bool>(
					async c =>
					{
						foreach (Guid id in lost)
						{
							// The row may have been deleted or marked missing since the probe;
							// only rows still present are closed.
							if (await c.OneAsync("SELECT 1 AS \"Present\" FROM files WHERE RecordId=@p0 AND Missing=false", id)
								.ConfigureAwait(false) is not null)
							{
								await FileRecords.LostAsync(c, id).ConfigureAwait(false);
							}
						}

						return true;
					},
					token,
					"CheckOriginalsAsync")
				.ConfigureAwait(false))
			.Error;
		if (error is not null)
		{
			throw new StorageFailure(error);
		}
	}
}
