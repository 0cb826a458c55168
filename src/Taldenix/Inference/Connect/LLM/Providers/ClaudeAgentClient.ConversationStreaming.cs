/*
 * Streams one agent turn and reports what the current session can do. StreamAsync admits one turn
 * at a time through `_slot` and gives the turn an unbounded single-reader channel plus a linked
 * cancellation source. It publishes the turn as `_turn` under `_sync`, then starts `RunAsync` and
 * yields whatever reaches the channel. When the caller stops reading, cleanup cancels the run,
 * waits for it, then clears `_turn` and frees the slot. GetCapabilitiesAsync reads `_inner` under
 * the same lock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Microsoft.Extensions.Logging;
using Taldenix.Inference.Connect.LLM.Internal;
namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
    /// <summary>One call the model asked this host to run.</summary>
    private sealed partial record PendingToolCall(
        string Id,
        string Name,
        JsonElement Arguments);

    private sealed partial class ClaudeConversation : ILlmAgentSession, IAsyncDisposable
    {
        public async Task<LlmAgentCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        {
            ClaudeAgentSession? inner;
            // Only the reference is taken under the lock, because the await that follows cannot
            // run inside a lock statement.
            lock (_sync)
                inner = _inner;
            // With no inner session yet, the static native defaults are reported.
            var capabilities = inner == null
                ? ClaudeNativeAgent.Capabilities
                : await inner.GetCapabilitiesAsync(cancellationToken);
            // Only a kept session that still belongs to this thread can be resumed natively.
            if (_ephemeral || inner == null || inner.ThreadId != ThreadId)
                capabilities = capabilities with { SupportsNativeResume = InferenceSupport.Unsupported };
            return capabilities;
        }

        public async IAsyncEnumerable<LlmAgentEvent> StreamAsync(
            LlmAgentTurnRequest request,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            request = ClientTools.Snapshot(request);
            ObjectDisposedException.ThrowIf(_retirement != null, this);
            // A zero timeout makes this fail at once when another turn holds the slot. The check
            // sits outside the try, so a refused call never releases a slot it did not take.
            if (!_slot.Wait(0, cancellationToken))
                throw new InvalidOperationException("The session is running or paused.");

            var channel = Channel.CreateUnbounded<LlmAgentEvent>(new UnboundedChannelOptions
            {
                SingleReader = true
            });
            // Linking lets the caller's token or the cleanup's own cancel stop the run.
            var turnCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var turnId = Guid.NewGuid().ToString("N");
            var turn = new ActiveTurn(
                turnId, new TurnRecord(turnId, _options.ToolHandling == LlmAgentToolHandling.Execute), channel.Writer, turnCancellation);
            Task execution;
            try
            {
                lock (_sync)
                {
                    // A non-blank model id is written into `_options`, so it also applies to later
                    // turns.
                    if (!string.IsNullOrWhiteSpace(request.ModelId))
                        _options = _options with { ModelId = request.ModelId! };
                    turn.ModelId = _options.ModelId;
                    _turn = turn;
                }
                execution = RunAsync(turn, request, cancellationToken);
            }
            catch
            {
                // If setup throws, this undoes the slot and source so the session does not stay
                // busy.
                turnCancellation.Dispose();
                _slot.Release();
                throw;
            }

            try
            {
                await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
                    yield return item;
            }
            finally
            {
                // An early break by the consumer must stop the run before the slot is handed back.
                await turnCancellation.CancelAsync();
                try
                {
                    // Awaiting lets the run's exceptions reach the caller, and keeps the slot
                    // taken while the run still works.
                    await execution;
                }
                finally
                {
                    // `_turn` is cleared before the slot is released, so the next turn never sees
                    // this one.
                    lock (_sync)
                        _turn = null;
                    turnCancellation.Dispose();
                    _slot.Release();
                }
            }
        }
    }
}
