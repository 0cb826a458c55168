using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Text.Json;
using DeltaStore = Taldenix.Agent.Host.Infrastructure.ContextDeltas.ContextDeltaStore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Stores conversations, context, responses, summaries, and attachment session state in SQLite.
/// </summary>
public sealed partial class SqliteSessionStore
	: ISessionStore, IUsageStore, ISessionHistoryClearing
{
	/// <summary>Creates the store.</summary>
	/// <param name="contexts">The application database context factory.</param>
	/// <param name="logger">An optional logger; the global logger is used when absent.</param>
	public SqliteSessionStore(IDbContextFactory<AgentDbContext> contexts, ILogger? logger = null)
	{
		this.contexts = contexts;
		this.logger
			= (logger ?? Log.Logger).ForContext("SourceContext", "Taldenix.Agent.Host.SessionStore", false);
		// The delta store receives the unscoped logger, while the store and the schema use the
		// SessionStore source context.
		deltas = new DeltaStore(logger ?? Log.Logger);
		schema = new SessionSchema(contexts, (logger ?? Log.Logger).ForContext("SourceContext", "Taldenix.Agent.Host.SessionStore", false));
	}

	/// <summary>Reads one execution context without loading its checkpoint payload.</summary>
	/// <param name="contextId">The context to read.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The matching execution context, or nothing when it is absent.</returns>
	public async Task<StoredExecutionContext?> ReadContextAsync(
		Guid contextId,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateId(contextId);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var session
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var row
			= await data.ExecutionContexts.AsNoTracking()
				.SingleOrDefaultAsync(item => item.Id == contextId, cancellationToken)
				.ConfigureAwait(false);
		// If the context is missing, no checkpoint queries run. If it exists, all of its reads
		// happen in one transaction, so the row and its latest checkpoints belong to the same
		// snapshot.
		var context = row is null
			? null
			: await ReadExecutionContextAsync(
				data,
				row,
				await LatestCheckpointAsync(
					data,
					contextId,
					cancellationToken).ConfigureAwait(false),
				await LatestNativeCheckpointAsync(
					data,
					contextId,
					cancellationToken).ConfigureAwait(false),
				cancellationToken).ConfigureAwait(false);
		await session.CommitAsync(cancellationToken).ConfigureAwait(false);
		return context;
	}

	/// <summary>Lists metadata for one owner's execution contexts without materializing any history nodes.</summary>
	/// <param name="owner">The conversation whose execution contexts are requested.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The owner's execution context metadata ordered by sequence.</returns>
	public async Task<IReadOnlyList<ExecutionContextSnapshot>> ListExecutionContextSnapshotsAsync(
		ConversationOwner owner,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var session
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var principal
			= await data.Sessions.AsNoTracking()
				.SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken)
				.ConfigureAwait(false)
			?? throw new KeyNotFoundException("The conversation does not exist.");
		var rows = await data.ExecutionContexts.AsNoTracking()
			.Where(row => row.OwnerId == owner.Id)
			.OrderBy(row => row.Sequence)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// Every snapshot is compared against the conversation's current context id, which was read
		// in the same transaction.
		var snapshots
			= Array.AsReadOnly(rows.Select(
				row => SessionRowCodec.ReadContextSnapshot(row, principal.CurrentContextId)).ToArray());
		await session.CommitAsync(cancellationToken).ConfigureAwait(false);
		return snapshots;
	}

	/// <summary>Loads one execution context together with its latest accepted provider checkpoint.</summary>
	/// <param name="owner">The conversation whose model context is requested.</param>
	/// <param name="contextId">The specific context to load; it must still belong to that conversation.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The conversation-scoped execution context with freshly rebuilt runtime visibility.</returns>
	public async Task<StoredModelContext> ReadModelContextAsync(
		ConversationOwner owner,
		Guid contextId,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		SessionRowCodec.ValidateId(contextId);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var session = await data.Sessions
			.SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken)
			.ConfigureAwait(false)
			?? throw new KeyNotFoundException("The conversation does not exist.");
		var identity = await data.ExecutionContexts
			.Where(row => row.Id == contextId)
			.Select(row => new { row.OwnerId })
			.SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false)
			?? throw new KeyNotFoundException("The execution context does not exist.");
		// The owner is checked with a narrow projection before the full row is loaded. A
		// context belonging to another conversation is reported as not found, the same way as a
		// missing one.
		if (identity.OwnerId != owner.Id)
			throw new KeyNotFoundException("The execution context does not belong to this conversation.");
		// The row is read a second time to load the full entity, inside the same transaction as
		// the ownership check.
		var row = await data.ExecutionContexts.SingleOrDefaultAsync(
			item => item.Id == contextId,
			cancellationToken).ConfigureAwait(false)
			?? throw new KeyNotFoundException("The execution context does not exist.");
		var execution = await ReadExecutionContextAsync(
				data,
				row,
				await LatestCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false),
				await LatestNativeCheckpointAsync(data, row.Id, cancellationToken).ConfigureAwait(false),
				cancellationToken).ConfigureAwait(false);
		// The responses that ran in this context are its provenance.
		var provenance = await data.ModelResponses.AsNoTracking().Where(item => item.ExecutionContextId == row.Id)
			.Select(item => item.Execution).ToListAsync(cancellationToken).ConfigureAwait(false);
		var resolved = new StoredModelContext(
			SessionRowCodec.ReadContextSnapshot(row, session.CurrentContextId),
			execution.CurrentPortableContext!,
			Array.AsReadOnly(provenance.Select(SessionRowCodec.Decode<ResponseExecutionIdentity>).ToArray()));
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return resolved;
	}

	/// <summary>Loads the conversation's current execution context as a complete model transcript.</summary>
	/// <param name="owner">The conversation whose current context is requested.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The current context checkpoint with current runtime visibility.</returns>
	public async Task<StoredConversationContext> ReadConversationContextAsync(
		ConversationOwner owner,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var session = await data.Sessions
			.SingleOrDefaultAsync(row => row.Id == owner.Id, cancellationToken)
			.ConfigureAwait(false)
			?? throw new KeyNotFoundException("The conversation does not exist.");
		// The conversation's own questions that still wait for an answer.
		var openQuestions = await data.ConversationMessages.AsNoTracking()
			.Where(row => row.SenderId == owner.Id && row.QuestionState == ConversationQuestionState.Open)
			.OrderBy(row => row.Created).ThenBy(row => row.Id)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return new StoredConversationContext(owner, session.Focus, session.OriginatingSessionId,
			Array.AsReadOnly(openQuestions.Select(SessionRowCodec.MessageSnapshot).ToArray()));
	}

	/// <summary>Reads which execution context receives visible turns for a conversation.</summary>
	/// <param name="owner">The conversation whose current context is read.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The persisted durable selection.</returns>
	public async Task<StoredContextSelection> ReadCurrentContextAsync(
		ConversationOwner owner,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var row = await data.Sessions.AsNoTracking()
			.SingleOrDefaultAsync(item => item.Id == owner.Id, cancellationToken).ConfigureAwait(false)
			?? throw new KeyNotFoundException("The conversation does not exist.");
		var selection = new StoredContextSelection(owner, row.ContextSelectionRevision,
			row.CurrentContextId is { } currentId ? await CurrentContextAsync(data, currentId, cancellationToken)
				.ConfigureAwait(false) : null!);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return selection;
	}

	/// <summary>Persists the exact current context selected by the host workflow.</summary>
	/// <param name="owner">The conversation whose selection changes.</param>
	/// <param name="expectedSelectionRevision">The last selection revision observed by the caller.</param>
	/// <param name="contextId">The exact context to activate; its persisted owner is authoritative.</param>
	/// <param name="expectedStoreVersion">Optimistic store version observed at the focused boundary.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The accepted durable selection and mutation status.</returns>
	public async Task<StoredContextSelection> ActivateContextAsync(
		ConversationOwner owner,
		long expectedSelectionRevision,
		Guid contextId,
		long expectedStoreVersion,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		if (expectedSelectionRevision < 0)
			throw new ArgumentOutOfRangeException(nameof(expectedSelectionRevision));
		SessionRowCodec.ValidateId(contextId);
		if (expectedStoreVersion < 0)
			throw new ArgumentOutOfRangeException(nameof(expectedStoreVersion));
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var context = await data.ExecutionContexts.SingleOrDefaultAsync(
			row => row.Id == contextId, cancellationToken).ConfigureAwait(false)
			?? throw new KeyNotFoundException("The execution context does not exist.");
		// A context owned by another conversation is reported as not found and is never exposed.
		if (context.OwnerId != owner.Id)
			throw new KeyNotFoundException(
				"The execution context does not belong to this conversation.");
		// The caller's view of the context must match its stored version exactly, so a context
		// that changed after the caller read it cannot be activated.
		if (context.StoreVersion != expectedStoreVersion)
			throw new SessionStoreConcurrencyException("The execution context changed before activation.");
		// The selection change and the version checks above run in one transaction, and nothing is
		// written until SaveChangesAsync.
		var principal = await ApplyContextSelectionAsync(
			data,
			context,
			expectedSelectionRevision,
			cancellationToken).ConfigureAwait(false);
		await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return new StoredContextSelection(
			owner,
			principal.ContextSelectionRevision,
			await CurrentContextAsync(data, context.Id, cancellationToken).ConfigureAwait(false));
	}

	private async Task<StoredExecutionContext> CurrentContextAsync(
		AgentDbContext data, Guid contextId, CancellationToken cancellationToken) =>
		await ReadExecutionContextAsync(
			data,
			await data.ExecutionContexts.AsNoTracking().SingleAsync(item => item.Id == contextId, cancellationToken)
				.ConfigureAwait(false),
			await LatestCheckpointAsync(data, contextId, cancellationToken).ConfigureAwait(false),
			await LatestNativeCheckpointAsync(data, contextId, cancellationToken).ConfigureAwait(false),
			cancellationToken).ConfigureAwait(false);

	/// <summary>Applies a validated current-context change and its matching revision; callers own save and transaction.</summary>
	/// <param name="data">The open persistence context.</param>
	/// <param name="context">The independently persisted target context.</param>
	/// <param name="expectedSelectionRevision">The concurrency revision expected from the caller.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The in-memory selection state for the caller-owned save.</returns>
	private static async Task<SessionRow> ApplyContextSelectionAsync(
		AgentDbContext data,
		ExecutionContextRow context,
		long expectedSelectionRevision,
		CancellationToken cancellationToken)
	{
		// SingleAsync throws if the owner conversation is gone. The tracked row changes only in
		// memory until the caller saves.
		var session = await data.Sessions
			.SingleAsync(row => row.Id == context.OwnerId, cancellationToken).ConfigureAwait(false);
		// The revision is checked even when the target is already current, so a caller whose view
		// is stale is turned away and never told that it succeeded.
		if (session.ContextSelectionRevision != expectedSelectionRevision)
			throw new SessionStoreConcurrencyException(
				"The conversation's selected context changed before activation.");
		// Activating the context that is already current leaves the revision unchanged, so a
		// repeated activation with the same expected revision keeps succeeding. A real switch
		// raises the revision by one, for example 4 to 5, and a caller still holding 4 is then
		// rejected.
		if (session.CurrentContextId != context.Id)
		{
			session.CurrentContextId = context.Id;
			session.ContextSelectionRevision++;
		}
		return session;
	}

	/// <summary>Persists an execution-context revision and the saved context's new checkpoint together.</summary>
	/// <param name="commit">The parent-linked context commit; its checkpoint becomes the latest one.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The newly accepted execution context.</returns>
	public async Task<StoredExecutionContext> CommitContextAsync(
		ContextCommit commit,
		CancellationToken cancellationToken = default)
	{
		var prepared = SessionRowCodec.PrepareContextCommit(commit);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		// A null here means no selection change is applied with the commit.
		var result = await ApplyContextCommitAsync(
			data,
			prepared,
			null,
			cancellationToken).ConfigureAwait(false);
		await SaveContextChangesAsync(data, cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return result;
	}

	private static async Task SaveContextChangesAsync(
		AgentDbContext data,
		CancellationToken cancellationToken)
	{
		try
		{
			// A concurrency conflict on save is turned into the store's own exception type, so
			// callers handle one concurrency error whether it came from a revision check or from
			// the database.
			await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (DbUpdateConcurrencyException)
		{
			throw new SessionStoreConcurrencyException(
				"The execution context changed while committing its store version.");
		}
	}

	/// <summary>Reads one checkpoint's immutable effective-boundary baseline without modifying its context.</summary>
	/// <param name="checkpointId">The checkpoint to read.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>The matching checkpoint, or nothing when it is absent.</returns>
	public async Task<StoredContextCheckpoint?> ReadCheckpointAsync(
		Guid checkpointId,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateId(checkpointId);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		var row = await data.ContextCheckpoints.AsNoTracking()
			.SingleOrDefaultAsync(item => item.Id == checkpointId, cancellationToken)
			.ConfigureAwait(false);
		var result = await ReadCheckpointAsync(data, row, cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return result;
	}

	/// <summary>Stores one accepted model response together with its message and assistant history turn.</summary>
	/// <param name="owner">The conversation that still owns the turn.</param>
	/// <param name="execution">The immutable identity of the provider call whose response is recorded.</param>
	/// <param name="message">The provider message stored with the response.</param>
	/// <param name="text">The visible text of the assistant turn.</param>
	/// <param name="responseId">An optional explicit response id.</param>
	/// <param name="previews">Attachment previews committed with the turn.</param>
	/// <param name="plainText">A plain-text variant of the message; this store does not persist it.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	public async Task<RecordedResponse> RecordModelResponseAsync(
		ConversationOwner owner,
		ResponseExecutionIdentity execution,
		InferencePayload message,
		string text,
		IReadOnlyList<PreparedAttachmentPreview>? previews,
		Guid? responseId,
		string? plainText,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		ArgumentNullException.ThrowIfNull(execution);
		ArgumentNullException.ThrowIfNull(text);
		SessionRowCodec.ValidateId(execution.ExecutionContextId);
		ArgumentException.ThrowIfNullOrWhiteSpace(execution.ConnectionId);
		ArgumentException.ThrowIfNullOrWhiteSpace(execution.ProviderId);
		ArgumentException.ThrowIfNullOrWhiteSpace(execution.ModelId);
		if (responseId is not null) SessionRowCodec.ValidateId(responseId.Value);
		var messageText = SessionRowCodec.PayloadText(message);
		var prepared = SessionRowCodec.CapturePreviews(previews);
		// This is the last cancellation point before any database work begins.
		cancellationToken.ThrowIfCancellationRequested();
		// The execution identity is serialized before the database is opened and is stored
		// verbatim with the response.
		var encodedExecution = JsonSerializer.Serialize(execution);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction
			= await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
		// Filtering on the owner id means a response can never be attached to a context that
		// belongs to another conversation.
		var executionContext = await data.ExecutionContexts.AsNoTracking()
			.SingleOrDefaultAsync(
				row => row.Id == execution.ExecutionContextId && row.OwnerId == owner.Id,
				cancellationToken).ConfigureAwait(false)
			?? throw new KeyNotFoundException(
				"The response context does not belong to this conversation.");
		var executionConfiguration = SessionRowCodec.ReadConfiguration(executionContext);
		// The provider call must have used the connection and provider configured on the context.
		// A route mismatch is treated as a bad argument, not as a missing record.
		if (executionConfiguration.Model.Route.ConnectionId != execution.ConnectionId ||
			executionConfiguration.Model.Route.ProviderId != execution.ProviderId)
			throw new ArgumentException(
				"The response route does not belong to this execution context.",
				nameof(execution));
		SessionRowCodec.ValidateKnownIdentity(
			executionConfiguration.LlmSessionId, execution.LlmSessionId);
		SessionRowCodec.ValidateKnownIdentity(
			executionConfiguration.LlmThreadId, execution.LlmThreadId);
		var owningSession = await OwnerRowAsync(
			data,
			owner,
			"The response conversation does not exist.",
			cancellationToken).ConfigureAwait(false);
		// Every response recorded here becomes an assistant turn.
		const string messageRole = "assistant";
		var stored = new ChatMessageRow
		{
			Id = Guid.NewGuid(),
			Message = messageText,
			MessageFormatKind = message.Format.Kind,
			MessageFormatVersion = message.Format.Version
		};
		var response = new ModelResponseRow
		{
			Id = responseId ?? Guid.NewGuid(),
			OriginKind = owningSession.Kind,
			OriginId = owner.Id,
			ExecutionContextId = execution.ExecutionContextId,
			Execution = encodedExecution,
			MessageId = stored.Id
		};
		var node = new HistoryNodeRow
		{
			Id = Guid.NewGuid(),
			Role = messageRole,
			Text = text,
			ResponseId = response.Id
		};
		// The message, the response, the history node and the previews are all saved in one
		// SaveChangesAsync, so a response is never stored without its turn.
		data.ChatMessages.Add(stored);
		data.ModelResponses.Add(response);
		await AppendNodeAsync(data, owningSession, node, cancellationToken).ConfigureAwait(false);
		AddHistoryPreviews(data, node.Id, prepared);
		await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		// The previews returned to the caller are described from the captured input, not read back
		// from the database.
		return new RecordedResponse(
			SessionRowCodec.ReadResponse(response, stored, owner),
			SessionRowCodec.ReadTurn(node) with { Previews = SessionRowCodec.Describe(prepared) });
	}

	/// <summary>Reads the exact model responses on one owner's history path without fabricating turns.</summary>
	/// <param name="owner">The conversation whose path state is inspected.</param>
	/// <param name="contextId">A specific execution context on that conversation's current path;
	/// absent reads the path selected by the durable currency rule.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	/// <returns>Exact responses ordered oldest to newest.</returns>
	public async Task<IReadOnlyList<StoredResponse>> ReadModelResponsesAsync(
		ConversationOwner owner,
		Guid? contextId = null,
		CancellationToken cancellationToken = default)
	{
		SessionRowCodec.ValidateOwner(owner);
		if (contextId is not null) SessionRowCodec.ValidateId(contextId.Value);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await using var transaction = await BeginReadAsync(data, cancellationToken).ConfigureAwait(false);
		var rows = await PathResponsesAsync(data, owner, contextId, cancellationToken)
			.ConfigureAwait(false);
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		return Array.AsReadOnly(rows.Select(row => SessionRowCodec.ReadResponse(
			row.Response, row.Message, owner)).ToArray());
	}

	private static async Task<List<(ModelResponseRow Response, ChatMessageRow Message)>> PathResponsesAsync(
		AgentDbContext data,
		ConversationOwner owner,
		Guid? contextId,
		CancellationToken cancellationToken)
	{
		var rows = new List<(ModelResponseRow Response, ChatMessageRow Message)>();
		// With no context given, the conversation's current context is used. SingleAsync throws if
		// the conversation is missing. If no context is current, the id is null and no responses
		// match.
		var currentContextId = contextId ?? await data.Sessions.Where(row => row.Id == owner.Id)
			.Select(row => row.CurrentContextId).SingleAsync(cancellationToken).ConfigureAwait(false);
		// Joining on the message id drops any response whose message row is missing. Results are
		// ordered by their history position, oldest first.
		foreach (var item in await data.ModelResponses
			.Where(row => row.OriginId == owner.Id && row.ExecutionContextId == currentContextId)
			.Join(
				data.ChatMessages,
				response => response.MessageId,
				message => message.Id,
				(response, message) => new { Response = response, Message = message })
			.OrderBy(row => data.HistoryNodes.Where(node => node.ResponseId == row.Response.Id)
				.Select(node => node.Position).FirstOrDefault())
			.ToListAsync(cancellationToken).ConfigureAwait(false))
			rows.Add((item.Response, item.Message));
		return rows;
	}


	private static async Task DeleteOwnersAsync(
		AgentDbContext data,
		IQueryable<Guid> ownerIds,
		CancellationToken cancellationToken)
	{
		await DeleteOwnedRowsAsync(data, ownerIds, cancellationToken).ConfigureAwait(false);
		// Conversations that originated from a deleted owner lose that link rather than being
		// deleted, so they outlive it.
		await data.Sessions.Where(row => row.OriginatingSessionId != null && ownerIds.Contains(row.OriginatingSessionId.Value))
			.ExecuteUpdateAsync(setter => setter.SetProperty(row => row.OriginatingSessionId, row => null), cancellationToken)
			.ConfigureAwait(false);
		// Owner rows go last, after every row that refers to them has been deleted or detached.
		await data.Sessions.Where(row => ownerIds.Contains(row.Id)).ExecuteDeleteAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	// Deletes what the owners own, dependents before the rows they refer to. History nodes stay:
	// forks share them. All of it runs on the caller's context and transaction.
	private static async Task DeleteOwnedRowsAsync(
		AgentDbContext data,
		IQueryable<Guid> ownerIds,
		CancellationToken cancellationToken)
	{
		var contextIds = data.ExecutionContexts.Where(row => ownerIds.Contains(row.OwnerId)).Select(row => row.Id);
		var inputIds = data.InputDeliveries.Where(row => ownerIds.Contains(row.OwnerId)).Select(row => row.Id);
		var turnIds = data.WorkerTurns.Where(row => ownerIds.Contains(row.WorkerId)).Select(row => row.ResponseId);
		await data.Sessions.Where(row => ownerIds.Contains(row.Id))
			.ExecuteUpdateAsync(setter => setter.SetProperty(row => row.CurrentContextId, row => null), cancellationToken)
			.ConfigureAwait(false);
		await data.ToolProjections.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.ContextReplacements.Where(row => contextIds.Contains(row.ExecutionContextId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.ContextCheckpoints.Where(row => contextIds.Contains(row.ExecutionContextId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.NativeContextCheckpoints.Where(row => contextIds.Contains(row.ExecutionContextId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.ExecutionContexts.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.PromptQueue.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.InputAttachments.Where(row => inputIds.Contains(row.InputId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.PendingPreviewLinks.Where(row => inputIds.Contains(row.InputId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.InputDeliveries.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.UsageReceipts.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.UsageOperations.Where(row => ownerIds.Contains(row.OwnerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.WorkerTurnPreviewLinks.Where(row => turnIds.Contains(row.ResponseId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.WorkerTurns.Where(row => ownerIds.Contains(row.WorkerId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.SessionResumes.Where(row => ownerIds.Contains(row.Id)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		await data.HumanQuestions.Where(row => ownerIds.Contains(row.SessionId)).ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The latest checkpoint is the one with the highest store version. Null means the context has
	/// no checkpoint yet.
	/// </summary>
	private static Task<ContextCheckpointRow?> LatestCheckpointAsync(
		AgentDbContext data, Guid contextId, CancellationToken cancellationToken) => data.ContextCheckpoints
			.AsNoTracking()
			.Where(row => row.ExecutionContextId == contextId)
			.OrderByDescending(row => row.StoreVersion)
			.FirstOrDefaultAsync(cancellationToken);

	private async Task<StoredExecutionContext> ReadExecutionContextAsync(
		AgentDbContext data,
		ExecutionContextRow row,
		ContextCheckpointRow? checkpoint,
		NativeContextCheckpointRow? nativeCheckpoint,
		CancellationToken cancellationToken)
	{
		var storedCheckpoint = await ReadCheckpointAsync(data, checkpoint, cancellationToken).ConfigureAwait(false);
		var storedNativeCheckpoint
			= await ReadNativeCheckpointAsync(data, nativeCheckpoint, cancellationToken).ConfigureAwait(false);
		return SessionRowCodec.ExecutionContextOf(row, storedCheckpoint, storedNativeCheckpoint);
	}

	private async Task<StoredContextCheckpoint?> ReadCheckpointAsync(
		AgentDbContext data,
		ContextCheckpointRow? row,
		CancellationToken cancellationToken)
	{
		// A missing checkpoint row gives null instead of an exception, which is how
		// ReadCheckpointAsync returns nothing for an unknown id.
		if (row is null) return null;
		// The checkpoint row holds only a delta id, and its payload is loaded through the delta
		// store on the same context.
		var payload = await deltas.ReadAsync(data, row.ContextDeltaId, cancellationToken).ConfigureAwait(false);
		return SessionRowCodec.CheckpointOf(row, payload);
	}

	/// <summary>Upgrades the schema and switches the database to write-ahead logging.</summary>
	/// <param name="cancellationToken">Stops the operation.</param>
	public async Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		// The schema is upgraded before the journal mode is set. In SQLite, WAL mode persists in
		// the database file, so this only needs to run once per file and repeating it is harmless.
		await schema.UpgradeAsync(cancellationToken).ConfigureAwait(false);
		await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
		await data.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>Archives one project.</summary>
	/// <param name="projectId">The project to archive.</param>
	/// <param name="cancellationToken">Stops the operation.</param>
	public Task ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
		=> SetProjectArchivedAsync(projectId, true, cancellationToken);
}
