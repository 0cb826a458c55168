/*
 * Runs the handshake that opens a search store and then routes ordinary search requests once it is
 * open. One connection claims the open with a begin that must match the expected request, and
 * later commits or aborts it. Other callers can probe the store or wait for the commit. Every
 * operation except wait goes through a single-slot lock, so the connection claim and the open
 * state change one request at a time. The dispatcher arrives through Prepared or Failed. Until the
 * commit, only the claiming connection may use it, and only for an allowlisted set of operations.
 */
using System.Text.Json;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service;

internal sealed class SearchOpeningControl(SearchStoreOpening opening,
	SearchStoreOpenRequest request,
	IServiceOwner owner)
{
	private readonly SearchStoreOpening opening = opening;
	private readonly SearchStoreOpenRequest request = request;
	private readonly IServiceOwner owner = owner;
	/// <summary>
	/// Held for the whole handler body, including waits on the dispatcher, so one slow preparation
	/// stalls all other locked requests.
	/// </summary>
	private readonly SemaphoreSlim calls = new(1, 1);
	private readonly TaskCompletionSource<SearchRequestDispatcher> prepared = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly TaskCompletionSource<SearchStoreOpenReceipt> committed = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly TaskCompletionSource aborted = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Set by the first accepted begin and never cleared here, so later begins from any other
	/// connection are refused.
	/// </summary>
	private Guid? connection;
	internal static IReadOnlySet<string> Operations { get; } = new HashSet<string>([
		.. SearchRequestDispatcher.Operations,
		"store.open.begin",
		"store.open.commit",
		"store.open.abort",
		"store.open.wait",
		"store.open.probe"
	], StringComparer.Ordinal);
	internal Task<SearchStoreOpenReceipt> Committed => committed.Task;
	internal Task Aborted => aborted.Task;
	internal void Prepared(SearchRequestDispatcher dispatcher) => prepared.TrySetResult(dispatcher);
	internal void Failed(Exception error) => prepared.TrySetException(error);
	internal async ValueTask<ServiceOperationResult> HandleAsync(
		ServiceRequestContext context,
		CancellationToken token
	)
	{
		try
		{
			var operation = context.Request.Operation;
			if (operation == "store.open.wait")
			{
				// Skips the lock because it can block until commit, and commit itself needs the
				// lock; holding it here would deadlock.
				return Result(await committed.Task.WaitAsync(token).ConfigureAwait(false));
			}
			await calls.WaitAsync(token).ConfigureAwait(false);
			try
			{
				if (operation == "store.open.probe")
				{
					var probe = await ParseAsync<SearchStoreProbeRequest>(context, token).ConfigureAwait(false);
					probe = probe with { ReaderSchema = opening.ValidateReader(probe.ReaderSchema) };
					// Before a receipt exists the store is probed live; afterwards the stored
					// evidence is reused, stamped with the caller's operation id.
					var evidence = opening.Receipt is null
						? opening.Probe(probe)
						: opening.Evidence with { OperationId = probe.OperationId };
					return Result(evidence);
				}
				if (operation == "store.open.begin")
				{
					var beginRequest = await ParseAsync<SearchStoreOpenRequest>(context, token).ConfigureAwait(false);
					beginRequest = beginRequest with { ReaderSchema = opening.ValidateReader(beginRequest.ReaderSchema) };
					// A repeated begin from the claiming connection passes, so retries are
					// idempotent; the same request from a second connection gets Conflicted.
					if (!SearchStoreIdentity.SameRequest(beginRequest, request) ||
						(connection is { } current && current != context.ConnectionId))
					{
						return Refused(ServiceErrorCode.Conflicted);
					}
					connection = context.ConnectionId;
					await prepared.Task.WaitAsync(token).ConfigureAwait(false);
					// Without a receipt yet, the reply carries an empty Guid, an empty string and
					// false in place of committed values.
					return Result(opening.Receipt ?? new SearchStoreOpenReceipt(
						request.OperationId,
						Guid.Empty,
						request.ExpectedStoreId ?? opening.Evidence.StoreId!.Value,
						request.OwnerPluginId,
						request.OwnerVersion,
						request.OwnerFingerprint,
						string.Empty,
						false));
				}
				if (operation is "store.open.commit" or "store.open.abort")
				{
					var operationRequest = await ParseAsync<SearchStoreOpenOperation>(context, token).ConfigureAwait(false);
					if (connection != context.ConnectionId ||
						operationRequest.OperationId != request.OperationId)
					{
						return Refused(ServiceErrorCode.Conflicted);
					}
					await prepared.Task.WaitAsync(token).ConfigureAwait(false);
					if (operation == "store.open.commit")
					{
						return Result(await CommitAsync(token).ConfigureAwait(false));
					}
					// Once a receipt exists, abort changes nothing but still reports success.
					if (opening.Receipt is null)
					{
						await opening.AbortAsync(token).ConfigureAwait(false);
						aborted.TrySetResult();
					}
					return Result(new { });
				}
				// After a successful commit, this block is skipped and the request is dispatched
				// below, outside the lock.
				if (!committed.Task.IsCompletedSuccessfully)
				{
					if (connection != context.ConnectionId || !Allowed(operation))
					{
						return Refused(ServiceErrorCode.Unavailable, "The Memory store is opening.");
					}
					return await (await prepared.Task.WaitAsync(token).ConfigureAwait(false)).HandleAsync(context, token).ConfigureAwait(false);
				}
			}
			finally
			{
				calls.Release();
			}
			// Runs without the lock, so requests after the commit are handled concurrently.
			return await (await prepared.Task.ConfigureAwait(false)).HandleAsync(context, token).ConfigureAwait(false);
		}
		catch (ServiceProtocolException error) when (error.Code == ServiceErrorCode.MalformedRequest &&
			context.Request.Operation is "store.open.begin" or "store.open.probe")
		{
			// Only begin and probe turn a malformed request into this schema message; other
			// operations let the exception propagate.
			return Refused(ServiceErrorCode.MalformedRequest,
				"The incoming Memory schema metadata does not match its verified reader.");
		}
	}
	/// <summary>
	/// Committed completes before startup state is cleared, so waiters are released even if
	/// clearing fails. Clearing ignores the token so that it is not cancelled after the commit, and
	/// IO or access errors are only traced.
	/// </summary>
	internal async Task<SearchStoreOpenReceipt> CommitAsync(CancellationToken token)
	{
		var receipt = await opening.CommitAsync(token).ConfigureAwait(false);
		committed.TrySetResult(receipt);
		try
		{
			await owner.ClearStartupStateAsync(request.OperationId, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			System.Diagnostics.Trace.TraceWarning("The committed Memory startup input could not be cleared ({0}).", error.GetType().Name);
		}
		return receipt;
	}
	/// <summary>
	/// Called when a connection goes away. It first lets the dispatcher drop that connection's
	/// state, then aborts the open if this was the claiming connection and nothing is committed.
	/// </summary>
	internal async Task ReleaseAsync(Guid id)
	{
		if (prepared.Task.IsCompletedSuccessfully)
		{
			await prepared.Task.Result.ReleaseAsync(id).ConfigureAwait(false);
		}
		await calls.WaitAsync().ConfigureAwait(false);
		try
		{
			if (connection == id && opening.Receipt is null)
			{
				await opening.AbortAsync(CancellationToken.None).ConfigureAwait(false);
				aborted.TrySetResult();
			}
		}
		finally
		{
			calls.Release();
		}
	}
	private static bool Allowed(string operation) => operation is
		"sessions.open" or "sessions.export" or "sessions.export.read" or
		"sessions.import.rows" or "sessions.export.release" or
		"sessions.import.begin" or "sessions.import.complete" or
		"sources.list" or "sources.save";
	private static async Task<T> ParseAsync<T>(ServiceRequestContext context, CancellationToken token)
	{
		try
		{
			// A JSON null body deserializes to null and is turned into a JsonException, so callers
			// never get a null request.
			return await JsonSerializer.DeserializeAsync<T>(context.Body, SearchJson.Options, token).ConfigureAwait(false) ??
				throw new JsonException();
		}
		catch (JsonException) when (typeof(T) == typeof(SearchStoreOpenRequest) ||
			typeof(T) == typeof(SearchStoreProbeRequest))
		{
			throw SearchStoreIdentity.SchemaError();
		}
	}
	private static ServiceOperationResult Refused(ServiceErrorCode code, string? message = null) => new(
		ServiceResultStatus.Refused,
		Error: new(code, Guid.NewGuid(), message));
	private static ServiceOperationResult Result<T>(T value) => new(
		ServiceResultStatus.Succeeded,
		new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(value, SearchJson.Options), false));
}
