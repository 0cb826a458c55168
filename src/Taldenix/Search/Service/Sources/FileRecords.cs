namespace Taldenix.Search.Service.Sources;

using System;
using System.Threading.Tasks;
using Taldenix.Search.Service.Storage;

/// <summary>Shared writes for `file` records: insertion, content replacement, moves and closing.</summary>
internal static class FileRecords
{
	/// <summary>`index_items.Kind` 2 — a file's chunkable item.</summary>
	internal const int FileItem = 2;

	/// <summary>`index_items.State` 0 — awaiting indexing.</summary>
	internal const int Pending = 0;

	/// <summary>The reason stored on previews whose attachment is missing.</summary>
	internal const string MissingReason = "The original file is missing.";

	/// <summary>The preview status number written when closing a dependent preview.</summary>
	private const int UnavailableImage = 2;

	/// <summary>Inserts a `file` record with its `files` row, and an index item when content was captured. The caller owns the transaction and any deduplication.</summary>
	/// <param name="db">An open transaction.</param>
	/// <param name="location">Where the file lives.</param>
	/// <param name="title">The file name, for the record's title.</param>
	/// <param name="content">The captured bytes, or null when unreadable — the row is then stored as missing and not indexed.</param>
	/// <returns>The new record's id.</returns>
	internal static async Task<Guid> InsertAsync(
		StoreTransaction db,
		FileLocation location,
		string title,
		CapturedFile content)
	{
		Guid id = Guid.NewGuid();
		// Created and updated both take this one tick value, so a new record has equal timestamps.
		long now = DateTime.UtcNow.Ticks;
		await db.ExecuteAsync(
				"INSERT INTO records(Id,Kind,AccountKey,ProjectId,SessionId,MessageId,Title,Text,Revision,CreatedTicks,UpdatedTicks)\nVALUES(@p0,'file',NULL,NULL,NULL,NULL,@p1,NULL,1,@p2,@p2)",
				id,
				title,
				now)
			.ConfigureAwait(false);
		// With no content, the row stores the octet-stream type, zero length, empty digest, no
		// modified time and Missing=true.
		await db.ExecuteAsync(
				"INSERT INTO files(RecordId,SourceId,Path,RelativePath,RepositoryId,GitObjectId,GitMode,WorktreeId,MediaType,ByteLength,Sha256,ModifiedTicks,Missing)\nVALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12)",
				id,
				location.SourceId,
				location.Path,
				location.RelativePath,
				location.RepositoryId,
				location.GitObjectId,
				location.GitMode,
				location.WorktreeId,
				content?.MediaType ?? "application/octet-stream",
				content?.ByteLength ?? 0L,
				content?.Sha256 ?? "",
				content?.ModifiedTicks,
				content is null)
			.ConfigureAwait(false);
		// Only captured content gets an index item, so a missing record is never queued for
		// indexing.
		if (content is not null)
		{
			await db.ExecuteAsync(
					"INSERT INTO index_items(Kind,RecordId,SourceId,State) VALUES(@p0,@p1,@p2,@p3)",
					FileItem,
					id,
					location.SourceId,
					Pending)
				.ConfigureAwait(false);
		}

		db.SearchChanged = true;
		return id;
	}

	/// <summary>Replaces a record's content in place: updates the files row and the record, drops stale chunks, and re-queues (or re-creates) its index item.</summary>
	/// <remarks>The record is marked present again.</remarks>
	/// <param name="db">An open transaction.</param>
	/// <param name="recordId">An existing `file` record.</param>
	/// <param name="content">The captured bytes.</param>
	internal static async Task ReplaceContentAsync(StoreTransaction db, Guid recordId, CapturedFile content)
	{
		await db.ExecuteAsync(
				"UPDATE files SET MediaType=@p1,ByteLength=@p2,Sha256=@p3,ModifiedTicks=@p4,Missing=false,Transcript=NULL WHERE RecordId=@p0",
				recordId,
				content.MediaType,
				content.ByteLength,
				content.Sha256,
				content.ModifiedTicks)
			.ConfigureAwait(false);
		await db.ExecuteAsync("UPDATE records SET UpdatedTicks=@p1 WHERE Id=@p0", recordId, DateTime.UtcNow.Ticks)
			.ConfigureAwait(false);
		// Chunks are deleted before the item is reset, so no chunk from the old content remains
		// alongside the new.
		await db.ExecuteAsync(
				"DELETE FROM index_chunks WHERE ItemId IN (SELECT Id FROM index_items WHERE RecordId=@p0)",
				recordId)
			.ConfigureAwait(false);
		await db.ExecuteAsync(
				"UPDATE index_items SET State=@p1,Reason=NULL,IndexedRevision=NULL WHERE RecordId=@p0",
				recordId,
				Pending)
			.ConfigureAwait(false);
		// The insert runs only when no index item exists for the record, for example one removed
		// by MarkMissingAsync; the casts type the parameters in the SELECT list.
		await db.ExecuteAsync(
				"INSERT INTO index_items(Kind,RecordId,SourceId,State)\nSELECT @p1::integer,f.RecordId,f.SourceId,@p2::integer FROM files f WHERE f.RecordId=@p0 AND NOT EXISTS (SELECT 1 FROM index_items WHERE RecordId=@p0)",
				recordId,
				FileItem,
				Pending)
			.ConfigureAwait(false);
		db.SearchChanged = true;
	}

	/// <summary>Moves a record to another source, or to none; its index rows follow.</summary>
	/// <param name="db">An open transaction.</param>
	/// <param name="recordId">An existing `file` record.</param>
	/// <param name="sourceId">The new source, or null.</param>
	internal static async Task MoveAsync(StoreTransaction db, Guid recordId, Guid? sourceId)
	{
		await db.ExecuteAsync("UPDATE files SET SourceId=@p1 WHERE RecordId=@p0", recordId, sourceId).ConfigureAwait(false);
		// Index items carry their own SourceId, so they are updated along with the files row to
		// keep the two matching.
		await db.ExecuteAsync(
				"UPDATE index_items SET SourceId=@p1 WHERE RecordId=@p0",
				recordId,
				sourceId)
			.ConfigureAwait(false);
		db.SearchChanged = true;
	}

	/// <summary>Whether any message attachment links a record.</summary>
	/// <param name="db">An open transaction.</param>
	/// <param name="recordId">A `file` record.</param>
	/// <returns>True when at least one link holds.</returns>
	internal static async Task<bool> LinkedAsync(StoreTransaction db, Guid recordId) =>
		await db.OneAsync("SELECT 1 AS \"Linked\" FROM message_attachments WHERE FileId=@p0 LIMIT 1", recordId).ConfigureAwait(false) is not null;

	/// <summary>Closes an original that has disappeared: a linked record becomes `missing`; an unlinked one is deleted.</summary>
	/// <param name="db">An open transaction.</param>
	/// <param name="recordId">An existing `file` record.</param>
	internal static async Task LostAsync(StoreTransaction db, Guid recordId)
	{
		// A linked record is kept so the message attachment still points at it. Only unlinked
		// records are deleted.
		if (await LinkedAsync(db, recordId).ConfigureAwait(false))
		{
			await MarkMissingAsync(db, recordId).ConfigureAwait(false);
		}
		else
		{
			await db.ExecuteAsync("DELETE FROM records WHERE Id=@p0", recordId).ConfigureAwait(false);
		}

		db.SearchChanged = true;
	}

	/// <summary>Marks a record `missing`, removes its index item, and marks each preview attached to it unavailable with <see cref="MissingReason"/>.</summary>
	/// <param name="db">An open transaction.</param>
	/// <param name="recordId">The record to close.</param>
	internal static async Task MarkMissingAsync(StoreTransaction db, Guid recordId)
	{
		await db.ExecuteAsync("UPDATE files SET Missing=true WHERE RecordId=@p0", recordId).ConfigureAwait(false);
		// Removing the index item stops the record being indexed; ReplaceContentAsync creates it
		// again when the file comes back.
		await db.ExecuteAsync("DELETE FROM index_items WHERE RecordId=@p0", recordId).ConfigureAwait(false);
		// Every preview linked to this file through any message is closed, not only the preview of
		// the entry that triggered the call.
		await db.ExecuteAsync(
				"UPDATE preview_records SET Status=@p1,UnavailableReason=@p2\nWHERE Id IN (SELECT PreviewId FROM message_attachments WHERE FileId=@p0)",
				recordId,
				UnavailableImage,
				MissingReason)
			.ConfigureAwait(false);
		db.SearchChanged = true;
	}
}
