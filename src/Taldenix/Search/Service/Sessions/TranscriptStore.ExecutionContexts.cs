/*
 * Manages execution contexts for the transcript store: it creates, lists and reads context rows,
 * builds the model-facing entry list along a context's ancestor path, switches a session's current
 * context, and records a model response as new historical nodes. Each method receives a Call that
 * carries the data context, cancellation token, clock, running store version, post-commit queue
 * and event list, and relies on shared helpers such as Path, OwnedContext and RowMap.Dto. Mutating
 * methods add rows to call.Data, persist them through call.SaveAsync, and then tell the model
 * context to forget or release the affected context. Read methods return DTOs, and most of them
 * query with tracking turned off.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
	/// <summary>
	/// Steps run in a fixed order: resolve the owner's normal context, check the optional parent,
	/// take the barrier version, insert and save the row, derive the ledger fingerprint, save
	/// again, and append history. The parent lookup's result is discarded, so it runs only for its
	/// effect.
	/// </summary>
	private static async Task<ExecutionContextRowDto> CreateExecutionContextAsync(Call call, CreateContextArguments args)
	{
		NormalExecutionContext context = await call.NormalExecutionContext(args.OwnerId, args.Mutation).ConfigureAwait(false);
		if (args.Value.ParentContextId is not null)
			_ = await OwnedContext(call, args.Value.ParentContextId.Value).ConfigureAwait(false);
		long version = await NormalBarrier(call, args.Mutation).ConfigureAwait(false);
		ExecutionContextRow row = RowMap.ExecutionContext(context.Id, context.Native.Id, args.OwnerId, args.Value, version,
			call.Now, context.Native.DirectoryName);
		call.Data.ExecutionContexts.Add(row);
		// The first save comes before ModelLedger, so the ledger is read for row.Id after the new
		// row is stored. The fingerprint it returns is then written by the second save.
		await call.SaveAsync().ConfigureAwait(false);
		((ModelContext)call.Model).Forget(context.Id);
		ModelBindingLedger ledger = await ModelLedger(call, args.OwnerId, row.Id).ConfigureAwait(false);
		row.BoundModelFingerprint = ledger.Fingerprint;
		await call.SaveAsync().ConfigureAwait(false);
		await call.AppendHistoryAsync(args.OwnerId, [context.Id]).ConfigureAwait(false);
		return RowMap.Dto<ExecutionContextRowDto>(row);
	}

	/// <summary>
	/// Rows come back oldest first by CreatedAt.
	/// </summary>
	private static async Task<ContextList> ListContextsAsync(Call call, OwnerArguments args)
	{
		try
		{
			List<ExecutionContextRowDto> values = (await call.Set<ExecutionContextRow>().Where(row => row.OwnerId == args.OwnerId)
				.OrderBy(row => row.CreatedAt).ToArrayAsync(call.Token)).Select(RowMap.Dto<ExecutionContextRowDto>).ToList();
			return new ContextList(values);
		}
		catch
		{
			// ChangeTracker.Clear detaches every tracked entity before the exception is rethrown,
			// so a failed query leaves nothing tracked in the shared data context.
			call.Data.ChangeTracker.Clear();
			throw;
		}
	}

	/// <summary>
	/// Lookup is by id alone, with no owner filter. When no row matches, ContextResult carries null
	/// instead of throwing.
	/// </summary>
	private static async Task<ContextResult> ReadContextAsync(Call call, IdArguments args)
	{
		ExecutionContextRow? row = await call.Set<ExecutionContextRow>().Where(item => item.Id == args.Id)
			.FirstOrDefaultAsync(call.Token).ConfigureAwait(false);
		return new ContextResult(row is null ? null : RowMap.Dto<ExecutionContextRowDto>(row));
	}

	private static async Task<ContextSnapshots> ListExecutionContextSnapshotsAsync(Call call, OwnerArguments args)
	{
		List<ExecutionContextRow> rows = await call.Set<ExecutionContextRow>().Where(row => row.OwnerId == args.OwnerId)
			.OrderBy(row => row.CreatedAt).ToListAsync(call.Token).ConfigureAwait(false);
		List<ExecutionContextRowDto> mapped = new();
		foreach (ExecutionContextRow row in rows)
			mapped.Add(RowMap.Dto<ExecutionContextRowDto>(row));
		ContextSelectionDto selection = await ReadCurrentContextAsync(call, args).ConfigureAwait(false);
		// The third flag is true exactly when the session has no current context. The fourth is
		// passed as false here.
		return new ContextSnapshots(mapped, selection.CurrentContextId, selection.CurrentContextId is null, false);
	}

	/// <summary>
	/// Builds the entries the model sees for a context. It collects the delta entries of each
	/// context on the ancestor path that no usable checkpoint already covers, appends
	/// promoted-history nodes whose relation resolves to the same path, and then removes every
	/// entry that a replacement on the path has superseded.
	/// </summary>
	private static async Task<ModelContextRows> ReadModelContextAsync(Call call, OwnerContextArguments args)
	{
		List<Guid> path = await Path(call, args.OwnerId, args.ContextId).ConfigureAwait(false);

		// Only the owner's newest checkpoint by StoreVersion is considered. If it belongs to a
		// context off this path, it is dropped, and no path context counts as covered.
		ContextCheckpointRow? checkpoint = await call.Set<ContextCheckpointRow>().AsNoTracking()
			.Where(row => row.OwnerId == args.OwnerId).OrderByDescending(row => row.StoreVersion).FirstOrDefaultAsync(call.Token).ConfigureAwait(false);
		if (checkpoint?.ExecutionContextId is { } old && !path.Contains(old))
			checkpoint = null;

		NativeContextCheckpointRow? native = await call.Set<NativeContextCheckpointRow>().AsNoTracking()
			.Where(row => row.OwnerId == args.OwnerId).OrderByDescending(row => row.StoreVersion).FirstOrDefaultAsync(call.Token).ConfigureAwait(false);
		if (native?.ExecutionContextId is { } nativeOld && !path.Contains(nativeOld))
			native = null;

		// Covered ids are the descendants of the checkpoint's delta, seeded with the checkpoint's
		// own id. With no checkpoint the set is empty, so every path context contributes its delta
		// entries.
		HashSet<Guid> covered = checkpoint is null ? new() : new(Descendants(call, checkpoint.ContextDeltaId, [checkpoint.Id])!);
		List<ModelContextEntryDto> copy = new();

		foreach (Guid current in path)
		{
			// Overlaps on a one-element set is a membership test: it is true only when current is
			// in covered.
			if (!new HashSet<Guid> {current}.Overlaps(covered))
				copy.AddRange(await DeltaEntries(call, current).ConfigureAwait(false));
		}

		List<PreviewRecordRow> markers = await call.Set<PreviewRecordRow>().AsNoTracking()
			.Where(row => row.OwnerId == args.OwnerId && row.PreviewKind == (byte)PreviewKind.PromotedHistory)
			.OrderBy(row => row.StoreVersion).ToListAsync(call.Token).ConfigureAwait(false);
		foreach (PreviewRecordRow marker in markers)
		{
			// A marker counts only if it has a RelationId and the path of that relation matches
			// this path element by element and in the same order.
			if (marker.RelationId is null || !path.SequenceEqual(await Path(call, args.OwnerId, marker.RelationId.Value).ConfigureAwait(false)))
				continue;

			HistoricalNode[] local = await HistoryChain(call, marker.RelationId.Value).ConfigureAwait(false);
			// The cursor is clamped at zero. For example, a cursor of 2 on a chain of length 5
			// adds the nodes at indexes 2, 3 and 4, while a negative cursor starts from index 0.
			for (int index = Math.Max(0, marker.CursorHigh.Value); index < local.Length; ++index)
				copy.AddRange(await NodeEntries(call, local[index]).ConfigureAwait(false));
		}

		List<ReplacementDto> replacements = await Replacements(call, args.OwnerId, path).ConfigureAwait(false);
		HashSet<Guid> replaced = new(replacements.SelectMany(row => row.ReplacedRowIds));
		// Entries whose ids appear in any replacement's ReplacedRowIds are removed. A replacement
		// that lists A and B drops both entries, whichever context they came from.
		copy.RemoveAll(row => replaced.Contains(row.Id));

		List<ReplacementDto> summaries = await SummaryReferences(call, args.OwnerId, replacements).ConfigureAwait(false);
		// The result carries the path replacements followed by the summary references derived from
		// them.
		return new ModelContextRows(copy, replacements.Concat(summaries).ToList());
	}

	/// <summary>
	/// Reads the session's current selection without changing anything.
	/// </summary>
	private static async Task<ContextSelectionDto> ReadCurrentContextAsync(Call call, OwnerArguments args)
	{
		SessionRow session = await call.Session(args.OwnerId).ConfigureAwait(false);

		return new ContextSelectionDto(session.CurrentContextId, session.SelectionRevision);
	}

	/// <summary>
	/// Validates the target context and, when mutating, checks the caller's barrier version, stamps
	/// a new version on stable contexts, updates the session selection, saves, and schedules
	/// indexing for stable contexts. A non-mutating call returns the existing selection after the
	/// ownership and root checks.
	/// </summary>
	private static async Task<ContextSelectionDto> ActivateContextAsync(Call call, ActivateContextArguments args)
	{
		ExecutionContextRow context = await OwnedContext(call, args.Value.ContextId).ConfigureAwait(false);
		// A context is stable when it is its own root.
		bool stable = context.RootContextId == context.Id;
		if (args.Value.ExpectedRootContextId is { } expectedRoot && expectedRoot != context.RootContextId)
			throw new TranscriptException(TranscriptErrors.RootReassigned);

		if (!args.Mutation)
		{
			SessionRow session = await call.Session(args.OwnerId).ConfigureAwait(false);

			return new ContextSelectionDto(session.CurrentContextId, session.SelectionRevision);
		}

		ByReference reservation = await call.ReserveMutationAsync().ConfigureAwait(false);
		// A stable context consumes a fresh version, which is also stored in call.Version. Any
		// other context keeps its existing StoreVersion. Either value must equal the barrier's
		// ImmutableVersion, otherwise BarrierConflict reports call.Version.
		long version = stable ? call.Version = await call.NextVersionAsync().ConfigureAwait(false) : (long)context.StoreVersion;

		if (version != args.MutationBarrier!.Value.ImmutableVersion)
			throw new TranscriptException(TranscriptErrors.BarrierConflict, currentVersion: call.Version);

		if (context.RootContextId is not { } root)
		{
			context.LogicalRootContextId ??= context.Id;
			root = (context.RootContextId = stable ? context.Id : context.RootContextId
				?? throw new TranscriptException(TranscriptErrors.RootNotStable)).Value;
		}

		if (stable)
			context.StoreVersion = call.Version;

		// Selection is applied before the save so that the session changes and the new
		// StoreVersion are persisted together.
		SessionRow written = await ApplySelectionAsync(call, context, args.Value.ExpectedSelectionRevision).ConfigureAwait(false);
		await call.SaveAsync().ConfigureAwait(false);

		// Only stable contexts are queued for indexing. The index task receives the post-commit
		// handle and the resolved root.
		if (stable)
		{
			call.EnqueueIndex(context);
			call.Tasks.Add(IndexContextAsync(call.PostCommit, context, root));
		}

		((ModelContext)call.Model).Forget(context.Id);

		ConfigureAwaitOptions options = ConfigureAwaitOptions.ContinueOnCapturedContext |
			ConfigureAwaitOptions.SuppressThrowing;
		await call.FinishPostCommit(reservation, options).ConfigureAwait(false);
		await call.AppendHistoryAsync(args.OwnerId, [context.Id]).ConfigureAwait(false);

		// Values come from the saved session, so the revision is the one ApplySelectionAsync has
		// already incremented.
		return new ContextSelectionDto(written.CurrentContextId, written.SelectionRevision);
	}

	/// <summary>
	/// Performs an optimistic concurrency check on SelectionRevision, fills in missing root ids,
	/// points the session at the context, saves, and then releases deltas for checkpointed contexts
	/// tied to this one. For example, an expected revision of 4 that matches leaves the session at
	/// revision 5, and a mismatch throws SelectionConflict with nothing written.
	/// </summary>
	private static async Task<SessionRow> ApplySelectionAsync(Call call, ExecutionContextRow context, long expectedSelectionRevision)
	{
		if (call.Session(context.OwnerId).Result.SelectionRevision != expectedSelectionRevision)
			throw new TranscriptException(TranscriptErrors.SelectionConflict);

		if (context.RootContextId is not { } root)
		{
			context.LogicalRootContextId ??= context.Id;

			// Inside this branch RootContextId is null, so the root becomes the context's own id
			// only when its runtime state is Stable, and stays null otherwise.
			context.RootContextId = context.RootContextId ??
				(context.RuntimeState == (byte)NativeRuntimeState.Stable ? context.Id : null);
		}

		// Markers stays a query over both checkpoint tables and is composed into the candidate
		// query instead of being loaded first.
		IQueryable<Guid> markers = call.Set<ContextCheckpointRow>().Where(row => row.OwnerId == context.OwnerId)
			.Select(row => row.ExecutionContextId).Concat(call.Set<NativeContextCheckpointRow>().Where(row => row.OwnerId == context.OwnerId)
				.Select(row => row.ExecutionContextId));

		// Candidates are the owner's checkpointed contexts that are either this context's
		// ReleaseContextId or have this context as DurableRetiredParentContextId. They are
		// gathered before the session changes and released only after the save.
		List<Guid> candidates = await call.Data.ExecutionContexts.AsNoTracking()
			.Where(row => row.OwnerId == context.OwnerId && markers.Contains(row.Id) && (row.Id == context.ReleaseContextId ||
				row.DurableRetiredParentContextId == context.Id))
			.Select(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);

		SessionRow session = await call.Session(context.OwnerId).ConfigureAwait(false);
		session.CurrentContextId = context.Id;
		session.SelectionRevision++;
		session.LastRetainedContextId = context.Id;
		session.LastCurrentUsed = call.Now;
		await call.SaveAsync().ConfigureAwait(false);
		await ReleaseDeltasAsync(call, candidates).ConfigureAwait(false);

		return session;
	}

	/// <summary>
	/// Chooses between releasing and forgetting the context in the model context. Release happens
	/// when the logical root and the root differ once each defaults to the context's own id. For
	/// example, if both are null, both resolve to Id, so the context is forgotten.
	/// </summary>
	private static async Task<ContextStateDto> ApplyCommitAsync(Call call, ContextCommitDto commit)
	{
		ExecutionContextRow context = await OwnedContext(call, commit.Context.Id).ConfigureAwait(false);
		bool release = (context.LogicalRootContextId ?? context.Id) != (context.RootContextId ?? context.Id);

		ContextChainDto? retired = null;

		if (context.ContextDeltaId is { } id)
			retired = await ReadDeltaAsync(call, id).ConfigureAwait(false);

		// When the context has no delta, Release receives an empty chain DTO instead of null.
		if (release)
			((ModelContext)call.Model).Release(context.Id, retired ?? new ContextChainDto(String.Empty, String.Empty,
				(DateTime?)null, 0, String.Empty, false, []), null, false);
		else
			((ModelContext)call.Model).Forget(context.Id);

		return await call.StateAsync(context).ConfigureAwait(false);
	}

	/// <summary>
	/// ReplacedRows is loaded explicitly before mapping, so the DTO includes the replaced rows.
	/// </summary>
	private static async Task<ReplacementDto> ReplacementAsync(Call call, ContextReplacementRow row)
	{
		await call.Data.Entry(row).Collection(current => current.ReplacedRows).LoadAsync(call.Token).ConfigureAwait(false);
		return RowMap.Dto<ReplacementDto>(row, row.ReplacedRows);
	}

	/// <summary>
	/// Without a context id, every replacement of the owner is returned. With one, only
	/// replacements attached to contexts on that context's path are returned. Each row then loads
	/// its replaced rows separately, which costs one load per replacement.
	/// </summary>
	private static async Task<ReplacementList> ReadContextReplacementsAsync(Call call, ReplacementsArguments args)
	{
		IQueryable<ContextReplacementRow> query = call.Data.ContextReplacements.AsNoTracking().Where(row => row.OwnerId == args.OwnerId);
		if (args.ContextId is not null)
		{
			// The path is copied to an array so that the Contains filter can run inside the
			// database query.
			Guid[] path = (await Path(call, args.OwnerId, args.ContextId.Value).ConfigureAwait(false)).ToArray();
			query = query.Where(row => path.Contains(row.ContextId));
		}

		List<ReplacementDto> rows = new();
		foreach (ContextReplacementRow row in await query.OrderBy(row => row.StoreVersion).ToListAsync(call.Token).ConfigureAwait(false))
			rows.Add(await ReplacementAsync(call, row).ConfigureAwait(false));
		return new ReplacementList(rows);
	}

	/// <summary>
	/// Spans all owners. Ordering by version and then by id gives a repeatable order when versions
	/// tie. Unlike ReplacementAsync, ReplacedRows are not loaded here.
	/// </summary>
	private static async Task<UnresolvedReplacementList> ReadUnresolvedContextReplacementsAsync(Call call, NoArguments _)
	{
		List<ContextReplacementRow> rows = await call.Data.ContextReplacements.AsNoTracking()
			.Where(row => row.StoreState == (byte)StorageState.Unresolved)
			.OrderBy(row => row.StoreVersion).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
		List<ReplacementDto> values = new();
		foreach (ContextReplacementRow row in rows)
			values.Add(RowMap.Dto<ReplacementDto>(row));
		return new UnresolvedReplacementList(values);
	}

	/// <summary>
	/// Records one model response against an owned context. It rejects cancelled queries, stages a
	/// text payload, creates historical node rows chained after the currently visible entries, and
	/// adds an extra node plus a transcript event for native transcript bytes. It then saves,
	/// prepares fingerprints for the new nodes, records query activity, saves again, and emits
	/// transcript and repetition events.
	/// </summary>
	private static async Task<RecordedTurnRows> RecordModelResponseAsync(Call call, RecordResponseArguments args)
	{
		ExecutionContextRow row = await OwnedContext(call, args.ContextId).ConfigureAwait(false);
		if (await call.ActiveQueryIsCancelled(args.QueryId, call.Now).ConfigureAwait(false))
			throw new TranscriptException(TranscriptErrors.Cancelled, "cancelled");

		long base_ = call.Version;
		NormalizedResponse response = args.Response;
		// A payload is accepted only when it is empty or ends with a newline. A null payload means
		// there is nothing to stage, and any other payload throws PayloadNotText.
		PendingPay? pay = response.Payload is null ? null : response.Payload is [] or [.., '\n']
			? PendingPayStore.Append(base_, response.Payload) : throw new TranscriptException(TranscriptErrors.PayloadNotText);

		List<PreviewRecordRowDto> previews = response.Previews.Select(preview =>
			RowMap.Dto<PreviewRecordRowDto>(preview, row.Id, preview.SearchItemId)).ToList();
		List<HistoryPreviewLinkRowDto> links = response.HistoryPreviewLinks.Select(value =>
			RowMap.Dto<HistoryPreviewLinkRowDto>(value, row.Id, null)).ToList();
		IReadOnlyList<HistoricalNodeDto> visible = (await call.ModelNodeEntries(args.OwnerId, args.ContextId).ConfigureAwait(false)).ToArray();
		// Counters are keyed by historical node. For example, a node whose visible entries have a
		// maximum RequestSequence of 3 and a maximum ToolCallSequence of 1, out of 4 visible
		// entries, gets counters (4, 2, 5).
		Dictionary<Guid, EntryCounters> counters = visible.Where(value => value.HistoricalNode_Id is not null)
			.GroupBy(value => value.HistoricalNode_Id!.Value)
			.ToDictionary(group => group.Key, group => new EntryCounters((ulong?)group.Max(value => value.RequestSequence) + 1,
				(ulong?)group.Max(value => value.ToolCallSequence) + 1, (uint?)visible.Count + 1));
		Guid[] contextIds = visible.Select(value => value.ExecutionContext_Id).Append(row.Id).Distinct().ToArray();
		Dictionary<Guid, ExecutionContextRow> directories = await call.Data.ExecutionContexts.Where(value => contextIds.Contains(value.Id))
			.ToDictionaryAsync(value => value.Id, call.Token).ConfigureAwait(false);
		List<(EntryCounters Counters, long Version, HistoricalNodeRow? Parent)> created = new();
		// Each new node is chained to the previous one, starting from the last visible entry. A
		// context with no visible entries starts with no parent.
		HistoricalNodeDto? previous = visible.Count == 0 ? null : visible[^1];
		foreach (HistoricalNodeDto node in response.HistoricalNodes)
		{
			HistoricalNodeRow historical = new()
			{
				Id = Normal.CreateUuidV7(),
				OwnerId = args.OwnerId,
				LogicalHistoryId = historicalNodeCreatedEntryId,
				ExecutionContextId = row.Id,
				DirectoryName = call.Native.DirectoryName,
				ParentHistoricalNode = previous is null ? null : await call.ExistingHistoricalNode(args.OwnerId, previous.Id).ConfigureAwait(false),
				Kind = (byte)node.Type,
				CreatedAt = call.Now,
				StoreVersion = long.MaxValue
			};
			call.Data.HistoricalNodes.Add(historical);
			HistoricalNodeRow? parent = historical.ParentHistoricalNode;
			// A new node inherits its parent's counters with Ordinal raised by one, but only when
			// the parent's LogicalHistoryId parses as a Guid that has counters. Otherwise it
			// starts from zero counters.
			counters[historical.Id] = parent is not null && Guid.TryParse(parent.LogicalHistoryId, out Guid parentId) && counters.TryGetValue(parentId, out EntryCounters? previousCounters) ?
				previousCounters with { Ordinal = previousCounters.Ordinal + 1 } : new(0, 0, EntryOrdinal: 0);
			// LogicalHistoryId is overwritten with the serialized counters, and the later
			// SingleAsync lookup relies on that value.
			historical.LogicalHistoryId = counters[historical.Id].Serialize();
			previous = RowMap.Dto<HistoricalNodeDto>(historical);
			// Entries are recorded with long.MinValue as their version, which sends them to the
			// database lookup branch below.
			created.Add((counters[historical.Id], long.MinValue, parent));
			call.PostCommit.Enqueue(IndexDiscoveryAsync(historical.Id));
		}

		if (response.NativeTranscriptBytes is not null)
		{
			HistoricalNodeRow? parent = previous is null ? null : await call.ExistingHistoricalNode(args.OwnerId, previous.Id).ConfigureAwait(false);
			HistoricalNodeRow owner = new()
			{
				Id = Normal.CreateUuidV7(),
				OwnerId = args.OwnerId,
				LogicalHistoryId = historicalNodeCreatedEntryId,
				ExecutionContextId = row.Id,
				DirectoryName = call.Native.DirectoryName,
				ParentHistoricalNode = parent,
				Kind = (byte)HistoricalNodeType.AiResponse,
				CreatedAt = call.Now,
				StoreVersion = long.MaxValue
			};
			call.Data.HistoricalNodes.Add(owner);
			// The native owner node advances RequestSequence, when it has one, and Ordinal from
			// its parent's counters. Without inherited counters it starts at (1, 0, 0).
			counters[owner.Id] = parent is not null && Guid.TryParse(parent.LogicalHistoryId, out Guid parentId) && counters.TryGetValue(parentId, out EntryCounters? ownerCounters) ? ownerCounters with
			{
				RequestSequence = ownerCounters.RequestSequence is null ? null : ownerCounters.RequestSequence.Value + 1,
				Ordinal = ownerCounters.Ordinal + 1
			} : new(1, 0, EntryOrdinal: 0);
			owner.LogicalHistoryId = counters[owner.Id].Serialize();
			call.Data.NativeTranscriptBranches.Add(new NativeTranscriptBranchRow
			{
				HistoricalNodeId = owner.Id,
				DirectoryName = call.Native.DirectoryName,
				NativeTranscriptRootPath = call.Native.DirectoryName
			});
			call.PostCommit.Enqueue(IndexDiscoveryAsync(owner.Id));
			TranscriptEvent eventRow = new()
			{
				OwnerId = args.OwnerId,
				ExecutionContextId = row.Id,
				HistoricalNodeId = owner.Id,
				Kind = (byte)TranscriptEventType.NativeTranscript,
				PayloadBytes = response.NativeTranscriptBytes,
				CreatedAt = call.Now,
				StoreVersion = base_ + 1
			};
			call.Data.TranscriptEvents.Add(eventRow);
			// The native transcript event takes base_ + 1, and call.Version advances to match, so
			// the model context records the same version.
			call.Version = base_ + 1;
			((ModelContext)call.Model).RecordProduced(row.Id, base_ + 1);
		}

		await call.SaveAsync().ConfigureAwait(false);

		// The ids list holds the distinct parent ids, followed by distinct context ids: the
		// response's own context for parentless nodes, otherwise the entry in directories keyed by
		// the parent's parsed LogicalHistoryId.
		List<Guid> ids = [..created.Select(value => value.Parent?.Id).Where(value => value is not null).Select(value => value!.Value).Distinct(), ..created.Select(value => value.Parent is null ? row.Id : directories[Guid.Parse(value.Parent.LogicalHistoryId!)].Id).Distinct()];
		CachedNativeMetadata? metadata = await call.Fingerprints.ReadNativeMetadataAsync(call.Data, ids, call.Token).ConfigureAwait(false);
		foreach ((EntryCounters count, long version, HistoricalNodeRow? created_parent) in created)
		{
			// Versions strictly between MinValue and MaxValue are looked up among tracked
			// entities. Every entry in created carries MinValue, so each one is fetched by its
			// serialized counters.
			HistoricalNodeRow row_ = version is < long.MaxValue and > long.MinValue ? (HistoricalNodeRow)call.Data.ChangeTracker.Entries<HistoricalNodeRow>().First(value => value.Entity.StoreVersion == version).Entity
				: await call.Data.HistoricalNodes.SingleAsync(value => value.LogicalHistoryId == count.Serialize(), call.Token).ConfigureAwait(false);
			(metadata, HistoricalNodeRow _, Guid directoryContext) = await call.Fingerprints.PrepareCreatedNodeAsync(call.Data, row_.LogicalHistoryId!,
				directories, metadata, call.Token).ConfigureAwait(false);
			row_.DirectoryName = call.Native.DirectoryName;
		}
		// The pending payload is written to staging after node preparation and before query
		// activity is recorded. Its event is added only after the final save.
		if (pay is not null)
			await PendingPayStore.SaveAsync(call, StagingDirectory(), pay).ConfigureAwait(false);
		(int rewrites, bool changed, ModelActivityDto? activity) = await ((ModelContext)call.Model).RecordQueryAsync(args.QueryId, response.Activity).ConfigureAwait(false);
		await call.SaveAsync().ConfigureAwait(false);
		if (pay is not null)
			call.Events.Add(RowMap.Dto<SessionEventDto>(new ContextEvent(row.Id, "transcript", call.Data.PendingPays, null, pay.PendingPayId, 0, 0, base_, true)));
		// The repetition check runs once visible plus created entries reach three, for example 2
		// visible and 1 created. The event points at the pattern with the largest
		// StoredReplacementTokens.
		if (visible.Count + created.Count >= 3)
		{
			List<ReplacementDto> patterns = await call.ActiveRepetitionPatterns(args.OwnerId, args.ContextId).ConfigureAwait(false);
			if (patterns.Count != 0)
				call.Events.Add(RowMap.Dto<SessionEventDto>(new ContextEvent(row.Id, "transcript", call.Data.ContextReplacements,
					patterns.OrderByDescending(value => value.StoredReplacementTokens!.Value).First().Id, null,
					visible.Count + created.Count, 0, base_, true)));
		}

		return new RecordedTurnRows(new HistoricalNodeCreationGroupDto(previews, links, response.HistoricalNodes), changed, activity, response.NoOp);
	}

	/// <summary>
	/// Adds preview rows and preview links to an existing historical node. The new rows are added
	/// to the data context without being saved here. It returns at once when there is nothing to
	/// add.
	/// </summary>
	private static async Task AddHistoryPreviewsAsync(Call call, Guid owner, Guid nodeId, IReadOnlyList<PreviewRecordRowDto> previews,
		IReadOnlyList<HistoryPreviewLinkRowDto> links)
	{
		if (previews.Count == 0 && links.Count == 0)
			return;

		HistoricalNodeRow node = await ExpectedNode(call, owner, nodeId, true).ConfigureAwait(false);
		Normal address = CurrentNormal(call);

		foreach (PreviewRecordRowDto value in previews)
		{
			SearchItemRow? item = value.SearchItemId is null ? null : await call.Data.SearchItems.FindAsync([value.SearchItemId.Value], call.Token).ConfigureAwait(false);
			// Previews without a search item id, or whose item is not found, are skipped.
			if (item is null)
				continue;

			// The exposition number is one past the count of previews already decoded from the
			// item payload. For example, two existing previews give number 3.
			int number = ReadPreview(item, ChunkPayload.Decoded(item.PayloadBytes)).Length + 1;
			PreviewRecordRow row = new()
			{
				Id = Normal.CreateUuidV7(),
				OwnerId = owner,
				PreviewKind = 0,
				ContextId = address.ContextId,
				StepId = address.StepId,
				HistoricalNodeId = nodeId,
				DirectoryName = call.Native.DirectoryName,
				SearchItemId = value.SearchItemId,
				SourceKind = item.SourceKind,
				GroupNumber = item.GroupNumber,
				ItemNumber = item.ItemNumber,
				SearchGroupingBytes = item.GroupingBytes,
				SearchTagBytes = item.TagBytes,
				SearchCategoryBytes = item.CategoryBytes,
				SearchItemTypeBytes = item.ItemTypeBytes,
				ExpositionSequenceNumbers = [number],
				FingerprintBytes = item.FingerprintBytes,
				ModelFacingBytes = [],
				PackedAt = call.Now,
				CreatedAt = value.CreatedAt,
				StoreVersion = call.Version,
				Preview = item
			};
			node.ExpositionPreviews.Add(PreviewExpositionRow.CreateFromEntityValues(call.Native.DirectoryName, nodeId, number, row.Id, node.OwnerId));
			call.Data.PreviewRecords.Add(row);
			call.Events.Add(RowMap.Dto<SessionEventDto>(new ContextEvent(address.ContextId!.Value, "search", call.Data.PreviewRecords, row.Id, null,
				0, 0, call.Version, true)));
		}

		// Existing link targets for the node are loaded first. HashSet.Add returns false for a
		// repeat, so links already stored or repeated within the list are skipped.
		HashSet<Guid> existing = [.. await call.Data.HistoryPreviewLinks.AsNoTracking().Where(row => row.OwnerId == owner &&
			row.HistoricalNodeId == nodeId).Select(row => row.PreviewRecordId).ToArrayAsync(call.Token).ConfigureAwait(false)];
		foreach (HistoryPreviewLinkRowDto value in links)
		{
			if (!existing.Add(value.PreviewRecordId))
				continue;

			HistoryPreviewLinkRow row = new()
			{
				OwnerId = owner,
				HistoricalNodeId = nodeId,
				DirectoryName = call.Native.DirectoryName,
				PreviewRecordId = value.PreviewRecordId
			};
			node.ExpositionPolicies.Add(row);
			call.Data.HistoryPreviewLinks.Add(row);
		}
	}

	private static Task<ResponseRows> ReadModelResponsesAsync(Call call, ResponsesArguments args) =>
		PathResponsesAsync(call, args.OwnerId, args.ContextId);

	/// <summary>
	/// Returns parsed responses and parsed tool declarations for every context on the path,
	/// excluding rows still in the Pending retry state. Both are ordered by RecordVersion, and
	/// declarations are further ordered by Ordinal. The projection in each query reads only the
	/// listed columns, and the two queries run one after the other.
	/// </summary>
	private static async Task<ResponseRows> PathResponsesAsync(Call call, Guid owner, Guid? contextId)
	{
		IReadOnlyList<Guid> path = await Path(call, owner, contextId).ConfigureAwait(false);
		ResponseRows rows = new(await call.Data.ParsedResponses.AsNoTracking().Where(row => row.OwnerId == owner &&
			path.Contains(row.ExecutionContextId) && row.RecordRetryCommutativeParsed != (byte)RetryState.Pending)
			.OrderBy(row => row.RecordVersion).Select(row => new ResponseRowRowDto
			{
				Id = row.Id,
				OwnerId = row.OwnerId,
				ExecutionContextId = row.ExecutionContextId,
				RecordVersion = row.RecordVersion,
				HistoricalNodeId = row.HistoricalNodeId,
				DirectoryName = row.DirectoryName,
				RawResponseReference = row.RawResponseReference,
				RawResponseBytes = row.RawResponseBytes,
				RecordRetryCommutativeParsed = row.RecordRetryCommutativeParsed,
				ParsedDeclarationsBytes = row.ParsedDeclarationsBytes,
				CreatedAt = row.CreatedAt
			}).ToArrayAsync(call.Token).ConfigureAwait(false),
			await call.Data.ParsedToolDeclarations.AsNoTracking().Where(row => row.OwnerId == owner && path.Contains(row.ExecutionContextId) &&
				row.RecordRetryCommutativeParsed != (byte)RetryState.Pending).OrderBy(row => row.RecordVersion).ThenBy(row => row.Ordinal)
				.Select(row => new ClaimRowDto
				{
					Id = row.Id,
					OwnerId = row.OwnerId,
					ExecutionContextId = row.ExecutionContextId,
					RecordVersion = row.RecordVersion,
					HistoricalNodeId = row.HistoricalNodeId,
					DirectoryName = row.DirectoryName,
					PendingPayId = row.PendingPayId,
					RetryAttemptId = row.RetryAttemptId,
					StoreState = row.StoreState,
					Ordinal = row.Ordinal,
					ClassifiedName = row.ClassifiedName,
					DeclarationBytes = row.DeclarationBytes,
					ClassificationStateDeclaration = row.ClassificationStateDeclaration,
					SpecialClassificationState = row.SpecialClassificationState
				}).ToArrayAsync(call.Token).ConfigureAwait(false));
		return rows;
	}
}
