using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient
{
    private sealed partial class ClaudeAgentSession
    {
        /// <summary>
        /// Where the CLI's output for one turn is routed: a turn this host wrote, or one the CLI
        /// started on its own. It owns the turn's usage tracking and the ids of its completed messages.
        /// </summary>
        private abstract class TurnTarget(string id, ClaudeStreamUsage usage, bool reasoningText)
        {
            private readonly TurnUsage _totals = new();

            public string Id { get; } = id;

            /// <summary>Usage tracking of the current result; a continued turn starts a fresh one.</summary>
            public ClaudeStreamUsage Usage { get; private set; } = usage;

            /// <summary>The request id that this turn's usage events carry.</summary>
            public string UsageId { get; private set; } = Guid.NewGuid().ToString("N");

            /// <summary>Whether thinking deltas are passed on as reasoning text.</summary>
            public bool ReasoningText { get; } = reasoningText;

            public string? ModelId { get; set; }

            /// <summary>The provider message being streamed, cancelled when the turn ends in an error.</summary>
            public string? CurrentProviderMessageId { get; set; }

            /// <summary>Ids of the messages already reported complete, so each is reported once.</summary>
            public HashSet<string> Completed { get; } = new(StringComparer.Ordinal);

            /// <summary>The turn's totals: the results it already continued past, plus <paramref name="current"/>.</summary>
            public LlmUsage? Totals(LlmUsage? current) => _totals.Totals(current);

            /// <summary>
            /// The CLI answered a result but goes on with a queued steer in the same turn: that
            /// result's usage joins the totals and the next result is tracked afresh.
            /// </summary>
            public void Continue(LlmUsage? finalUsage)
            {
                if (finalUsage is not null) _totals.Add(finalUsage);
                Usage = Usage.Next();
                UsageId = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>A turn this host wrote to the CLI; its events go to the caller through <see cref="Events"/>.</summary>
        private sealed class HostTurn(string id, ClaudeStreamUsage usage, bool reasoningText)
            : TurnTarget(id, usage, reasoningText)
        {
            public Channel<LlmAgentEvent> Events { get; } =
                Channel.CreateUnbounded<LlmAgentEvent>(new UnboundedChannelOptions { SingleReader = true });

            public JsonElement? OutputSchema { get; init; }

            /// <summary>An interrupt asked for before the CLI started the turn, sent when it starts.</summary>
            public bool InterruptOnStart { get; set; }

            /// <summary>The caller left the turn before its end.</summary>
            public bool Abandoned { get; set; }

            public bool Interrupted { get; set; }

            /// <summary>The turn ended without a terminal result and the transcript stays open.</summary>
            public bool Suspended { get; set; }
        }

        /// <summary>A turn the CLI started with no written turn waiting; its events go to the session stream.</summary>
        private sealed class ProviderTurn(string id, ClaudeStreamUsage usage, bool reasoningText)
            : TurnTarget(id, usage, reasoningText);

        /// <summary>A host tool call the CLI asked for over MCP, running until it answers or is cancelled.</summary>
        private sealed class RunningToolCall(JsonElement id, CancellationTokenSource cancellation)
        {
            /// <summary>The JSON-RPC id that a cancel notification names.</summary>
            public JsonElement Id { get; } = id;

            public CancellationTokenSource Cancellation { get; } = cancellation;

            public Task Completion { get; set; } = Task.CompletedTask;
        }
    }
}
