using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts.Sessions;
using Serilog;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

/// <summary>
/// Implements the host's stable session-store contract by calling Memory's
/// "sessions" vertical slice. The plug-in is the only assembly that references Memory's
/// internal contracts and private asset-store account.
/// </summary>
public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
    IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <inheritdoc/>
    public async ValueTask InitializeAsync(CancellationToken cancellationToken = default)
    {
        await initialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Connects only once: a non-null client means a previous call already finished, and
            // without a connect delegate or account there is nothing to open.
            if (connect is not null && client is null && account is not null)
            {
                var connected = await connect(cancellationToken).ConfigureAwait(false);
                try
                {
                    var application = await connected.RegisterApplicationAsync("taldenix.harness", "TaldenixHarness", cancellationToken)
                        .ConfigureAwait(false);
                    invoke = connected.InvokeSessionAsync;
                    applicationSourceId = application;
                    // Marks this flow as inside an operation so the "sessions.open" call below
                    // skips EnterAsync, which could otherwise wait on the initialization that is
                    // still running.
                    inOperation.Value = true;
                    var open = await SendAsync<OpenArguments, OpenResult>("sessions.open", new OpenArguments(application), null, cancellationToken)
                        .ConfigureAwait(false);
                    storeId = open.StoreId;
                    // Assigned last, so a failed open leaves client null and the next
                    // InitializeAsync call retries the whole connection.
                    this.client = connected;
                }
                catch (Exception exception)
                {
                    // Clears the invoker so later calls fail as "not initialized" instead of
                    // reaching a disposed connection; the captured exception is rethrown with its
                    // original stack trace.
                    invoke = null;
                    await connected.DisposeAsync().ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
            }
        }
        finally { initialization.Release(); }

        // Callers parked on the resume signal are released only after the initialization lock is
        // freed, and the signal is taken and cleared under the pause lock so it completes once.
        TaskCompletionSource? waiter;
        using (pause.EnterScope())
        {
            waiter = resumed;
            resumed = null;
        }
        waiter?.TrySetResult();
    }

    /// <inheritdoc/>
    public async Task RecordUsageAsync(
        ConversationOwner owner,
        Guid operationId,
        string requestId,
        LlmUsage usage,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        // The null-conditional checks let a null usage pass this guard; any negative count rejects
        // the whole report before anything is sent.
        if (usage?.InputTokens < 0 || usage?.OutputTokens < 0 || usage?.TotalTokens < 0 ||
            usage?.CachedInputTokens < 0 || usage?.CacheWriteInputTokens < 0 ||
            usage?.ReasoningOutputTokens < 0)
            throw new ArgumentOutOfRangeException(nameof(usage), "Reported token counts cannot be negative.");
        var recorded = await UsageTransactionAsync<(string, bool)?>("RecordUsage", owner,
            (tx, token) => tx.RecordUsageAsync(operationId, requestId, SessionRowCodec.UsageInput(usage),
                SessionRowCodec.PricingInput(owner, usage), token), cancellationToken).ConfigureAwait(false);
        // A null result means the usage was stored without a clash; a value carries the connection
        // key and whether the operation had already settled.
        if (recorded is not { } conflict) return;
        Log.ForContext<MemorySessionStore>().Warning(
            "Conflicting usage for session {SessionId} request {RequestId} on connection {ConnectionId} kept the later value; totals are incomplete ({Reason})",
            owner.Id, requestId, SessionRowCodec.ConnectionOf(conflict.Item1),
            conflict.Item2 ? "operation already settled" : "host request recorded twice");
    }

    /// <inheritdoc/>
    public async Task<RecordedToolResult> RecordToolResultAsync(
        ConversationOwner owner, Guid runId, string invocationId, ToolOrigin origin,
        string text, ToolExecutionDisposition disposition, AgentToolResult result,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateToolResultWrite(owner, runId, invocationId, origin, text, disposition);
        cancellationToken.ThrowIfCancellationRequested();
        var (payload, requestFingerprint) = ToolResultCodec.Encode(result);
        var captured = SessionRowCodec.CapturePreviews(previews, result.Content.Count);
        var payloadRow = new ToolResultPayloadRow { Id = Guid.NewGuid(), Payload = payload, PlainText = ToolResultText.PlainText(payload) };
        var toolResult = new ToolResultRow
        {
            Id = Guid.NewGuid(), OriginId = owner.Id, RunId = runId, InvocationId = invocationId,
            ToolId = origin.ToolId, Feature = origin.Feature, Disposition = disposition,
            PayloadId = payloadRow.Id, RetryFingerprint = requestFingerprint
        };
        var node = new HistoryNodeRow { Id = Guid.NewGuid(), Role = "tool", Text = text, ToolResultId = toolResult.Id };
        var rows = await CallAsync<RecordToolResultArguments, RecordedToolResultRows>(
            "sessions.RecordToolResult",
            new RecordToolResultArguments(owner.Id, Dto<ToolResultRowDto>(toolResult), Dto<ToolResultPayloadRowDto>(payloadRow),
            Dto<HistoryNodeRowDto>(node), HistoryPreviews(captured), HistoryLinks(node.Id, captured)), cancellationToken).ConfigureAwait(false);
        var savedToolResult = Row<ToolResultRow>(rows.Result);
        // When the service reports an existing row, the saved row is returned instead of the new
        // one, so the retry is checked against it.
        if (rows.Existing)
        {
            // Retries are only idempotent against the exact same source material and
            // non-privileged metadata. A changed retry is a host bug, not a new result.
            SessionRowCodec.ValidateToolResultRetry(savedToolResult, owner, requestFingerprint, disposition, origin);
        }
        var savedNode = Row<HistoryNodeRow>(rows.Node);
        var materialized = SessionRowCodec.ReadToolResult(savedToolResult, rows.Payload.Payload, owner);
        // For an existing row the previews come from what was stored under the saved node; for a
        // new row they come from the previews captured for this call.
        var turn = SessionRowCodec.ReadTurn(savedNode) with { Previews = rows.Existing ? DescribeHolder(rows.Previews, savedNode.Id) : SessionRowCodec.Describe(captured) };
        return new(materialized, turn);
    }

    private async Task<TResult> CallAsync<TArgs, TResult>(string operation, TArgs arguments, Guid? txId = null, CancellationToken token = default)
    {
        // Nested calls made while an operation is already running (inOperation set) reuse that
        // operation's lease instead of entering again; only the outermost call takes and disposes
        // a lease, and a default lease is disposed as a no-op.
        var lease = inOperation.Value ? default : await EnterAsync(token).ConfigureAwait(false);
        try
        {
            var invoker = invoke ?? throw new InvalidOperationException("The session store is not initialized.");
            var body = SessionWire.Write(new SessionRequest<TArgs>(AccountKey, arguments) { TxId = txId });
            byte[] bytes;
            // Only IOException is wrapped, keeping it an IOException while noting that the outcome
            // on the service is unknown; other exceptions pass through unchanged.
            try { bytes = await invoker(operation, body, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException)
            {
                throw new IOException($"The Memory service did not confirm the operation. {exception.Message}", exception);
            }
            var reply = SessionWire.Read<SessionReply<TResult>>(bytes);
            // Maps service error kinds onto ordinary exceptions; any unlisted kind becomes
            // InvalidOperationException.
            if (reply.Error is { } error) throw error.Kind switch
            {
                SessionErrorKind.NotFound => new KeyNotFoundException(error.Message),
                SessionErrorKind.Conflict => new SessionStoreConcurrencyException(error.Message),
                SessionErrorKind.Invalid => new ArgumentException(error.Message),
                SessionErrorKind.Format => new InvalidDataException(error.Message),
                _ => new InvalidOperationException(error.Message)
            };
            // A reply with no error is expected to carry a value.
            return reply.Value!;
        }
        finally { lease.Dispose(); }
    }
}
