/*
 * Records a tool result by encoding it, building linked payload, tool-result and history-node
 * rows, and sending them together in one "sessions.RecordToolResult" call. The reply supplies the
 * stored rows, which are checked against the request when a result already existed, then turned
 * back into the materialized result and its history turn. CallAsync carries every such call: it
 * enters a lease unless an operation is already in progress, sends the account key with the
 * arguments, and turns reply errors into .NET exceptions.
 */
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
    public async Task<RecordedToolResult> RecordToolResultAsync(
        ConversationOwner owner, Guid runId, string invocationId, ToolOrigin origin,
        AgentToolResult result, string text, ToolExecutionDisposition disposition = ToolExecutionDisposition.Unattempted,
        IReadOnlyList<PreparedAttachmentPreview>? previews = null, CancellationToken cancellationToken = default)
    {
        // Validation runs before the cancellation check and before any encoding, so bad arguments
        // throw even when the token is already cancelled.
        SessionRowCodec.ValidateToolResultWrite(owner, runId, invocationId, origin, text, disposition);
        cancellationToken.ThrowIfCancellationRequested();
        // The fingerprint is stored as RetryFingerprint, and a later retry of the same invocation
        // is compared against it.
        var (payload, requestFingerprint) = ToolResultCodec.Encode(result);
        var captured = SessionRowCodec.CapturePreviews(previews, result.Content.Count);
        // PlainText comes from the encoded payload, not from the text argument, which goes to the
        // history node instead.
        var payloadRow = new ToolResultPayloadRow { Id = Guid.NewGuid(), Payload = payload, PlainText = ToolResultText.PlainText(payload) };
        var toolResult = new ToolResultRow
        {
            Id = Guid.NewGuid(), OriginId = owner.Id, RunId = runId, InvocationId = invocationId,
            ToolId = origin.ToolId, Feature = origin.Feature, Disposition = disposition,
            PayloadId = payloadRow.Id, RetryFingerprint = requestFingerprint
        };
        // The node points at the tool result, and the tool result points at the payload, so all
        // three fresh ids must be set before the call.
        var node = new HistoryNodeRow { Id = Guid.NewGuid(), Role = "tool", Text = text, ToolResultId = toolResult.Id };
        var rows = await CallAsync<RecordToolResultArguments, RecordedToolResultRows>(
            "sessions.RecordToolResult",
            new RecordToolResultArguments(owner.Id, Dto<ToolResultRowDto>(toolResult), Dto<ToolResultPayloadRowDto>(payloadRow),
            Dto<HistoryNodeRowDto>(node), HistoryPreviews(captured), HistoryLinks(node.Id, captured)), cancellationToken).ConfigureAwait(false);
        // The reply rows are read back rather than the local ones, because a retry returns the
        // rows saved earlier with their own ids.
        var savedToolResult = Row<ToolResultRow>(rows.Result);
        if (rows.Existing)
        {
            // Retries are only idempotent against the exact same source material and
            // non-privileged metadata. A changed retry is a host bug, not a new result.
            SessionRowCodec.ValidateToolResultRetry(savedToolResult, owner, requestFingerprint, disposition, origin);
        }
        var savedNode = Row<HistoryNodeRow>(rows.Node);
        var materialized = SessionRowCodec.ReadToolResult(savedToolResult, rows.Payload.Payload, owner);
        // A retry reads previews stored under the saved node id. A new result describes the
        // previews captured here.
        var turn = SessionRowCodec.ReadTurn(savedNode) with { Previews = rows.Existing ? DescribeHolder(rows.Previews, savedNode.Id) : SessionRowCodec.Describe(captured) };
        return new(materialized, turn);
    }

    private async Task<TResult> CallAsync<TArgs, TResult>(string operation, TArgs arguments, Guid? txId = null, CancellationToken token = default)
    {
        // When inOperation is set, no new lease is entered and the default lease is disposed in
        // the finally block.
        var lease = inOperation.Value ? default : await EnterAsync(token).ConfigureAwait(false);
        try
        {
            var invoker = invoke ?? throw new InvalidOperationException("The session store is not initialized.");
            var body = SessionWire.Write(new SessionRequest<TArgs>(AccountKey, arguments) { TxId = txId });
            byte[] bytes;
            // Only IOException is wrapped. Its message warns that the outcome is unconfirmed, so
            // the write may or may not have been applied.
            try { bytes = await invoker(operation, body, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException)
            {
                throw new IOException($"The Memory service did not confirm the operation. {exception.Message}", exception);
            }
            var reply = SessionWire.Read<SessionReply<TResult>>(bytes);
            // Each known error kind maps to a matching exception type. Any other kind becomes
            // InvalidOperationException.
            if (reply.Error is { } error) throw error.Kind switch
            {
                SessionErrorKind.NotFound => new KeyNotFoundException(error.Message),
                SessionErrorKind.Concurrency => new SessionStoreConcurrencyException(error.Message),
                SessionErrorKind.InvalidArgument => new ArgumentException(error.Message),
                SessionErrorKind.InvalidData => new InvalidDataException(error.Message),
                _ => new InvalidOperationException(error.Message)
            };
            // A reply without an error is taken to carry a value.
            return reply.Value!;
        }
        finally { lease.Dispose(); }
    }
}
