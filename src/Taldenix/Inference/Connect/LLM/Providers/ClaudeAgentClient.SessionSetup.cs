/*
 * Holds the state of one agent session backed by a Claude CLI process, along with its setup,
 * steering and unsupported-context members. The constructor only stores its collaborators and
 * builds the MCP tool bridge. Start launches the background reader, and InitializeAsync then sends
 * an initialize control request that advertises the bridge's tools and may refresh the model
 * catalog from the reply. Turns stream through _lifetime into ResumeTurnAsync, while SteerAsync
 * writes extra user messages into a turn that is still active. Shared routing state is read and
 * changed under the _route lock.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed partial class ClaudeAgentClient : ILlmAgentResumeClient
{
    private sealed partial record PendingToolCall;

    /// <summary>
    /// Pairs an MCP reply message with the tool event it produced, if there was one.
    /// </summary>
    private sealed record McpResponse(JsonElement Message, LlmAgentToolEvent? ToolEvent = null);

    private sealed partial class ClaudeAgentSession : ILlmAgentSession
    {
        public string ThreadId { get; }
        public string SessionId { get; }
        /// <summary>
        /// Returns the current _connection, which InitializeAsync can replace with a copy that
        /// carries a refreshed catalog.
        /// </summary>
        internal LlmConnection Connection => _connection;
        private readonly IClaudeCliSessionProcess _process;
        private string? _selectedModelId;
        /// <summary>
        /// Not readonly because InitializeAsync swaps in an updated record. The bridge reads it
        /// through a lambda, so it sees the replacement.
        /// </summary>
        private LlmConnection _connection;
        private readonly McpToolBridge _bridge;
        private readonly HashSet<string> _accountedCalls = new(StringComparer.Ordinal);
        private readonly HashSet<string> _completedResults = new(StringComparer.Ordinal);
        private readonly ClaudeRateLimitLog _rateLimits;
        private readonly ILogger _logger;
        /// <summary>
        /// Both gates start with one slot, so each admits a single holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _turnGate = new(1, 1);
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly List<PendingToolCall> _pendingToolCalls = [];
        private readonly List<RunningToolCall> _toolCalls = [];
        private readonly List<Exception> _toolFailures = [];
        /// <summary>
        /// SteerAsync reads _selectedModelId, _failure, _host, _written and _steers under this
        /// lock.
        /// </summary>
        private readonly Lock _route = new();
        /// <summary>
        /// Unbounded, so writes never wait for space. It is declared for a single reader.
        /// </summary>
        private readonly Channel<LlmAgentEvent> _sessionEvents = Channel.CreateUnbounded<LlmAgentEvent>(new() { SingleReader = true });
        private readonly Dictionary<string, TaskCompletionSource<JsonElement>> _controlWaiters = new(StringComparer.Ordinal);
        private readonly List<HostTurn> _written = [];
        private readonly NoAgentResources _resources = new(LlmAgentResourceStopStatus.Unknown);
        private readonly CancellationTokenSource _readerStop = new();
        private readonly LlmOperationLifetime _lifetime = new();
        private readonly Action<LlmAgentEvent> _record;
        private readonly Action<string, bool> _steerSettled;
        private readonly Func<CancellationToken, ValueTask<bool>> _beforeResults;
        private readonly bool _returnRequests;
        private bool _messageStopped;
        private LlmUsage? _lastStepUsage;
        /// <summary>
        /// Holds Task.CompletedTask until Start assigns the real reader task, so it is never null.
        /// </summary>
        private Task _reader = Task.CompletedTask;
        private HostTurn? _host;

        private ProviderTurn? _provider;
        private Exception? _failure;
        private int _observing;
        /// <summary>
        /// Passed to BuildInputAsync when turn input is prepared. Steering passes null instead.
        /// </summary>
        private LlmAgentContext? _openingContext;
        private readonly int _openingOmitted;
        /// <summary>
        /// Not readonly, and read by the bridge through a lambda, so any reassignment is visible to
        /// tool calls.
        /// </summary>
        private IInferenceResourceAccess? _resourceAccess;
        private readonly InferenceResourceSelectionVersion _resourceScope;
        private string? _activeTurnId;
        /// <summary>
        /// Maps a steer id to the turn it was written into. SteerAsync adds the entry before
        /// writing and removes it if the write fails.
        /// </summary>
        private readonly Dictionary<string, HostTurn> _steers = new(StringComparer.Ordinal);
        /// <summary>
        /// Volatile.Read gives readers on other threads the latest usage.
        /// </summary>
        internal LlmUsage? LastStepUsage => Volatile.Read(ref _lastStepUsage);
        private bool _disposed;

        /// <summary>
        /// Only stores state. No I/O happens until Start and InitializeAsync are called.
        /// </summary>
        public ClaudeAgentSession(IClaudeCliSessionProcess process, string threadId, string sessionId, string? initialModelId, IReadOnlyList<LlmAgentToolDefinition> tools, LlmToolNames names, LlmAgentToolHandler toolHandler, bool returnRequests, LlmRichContentSupported richRoute, LlmRichContentSupported richContent, (LlmAgentContext Context, int Omitted) opening, IInferenceResourceAccess resourceAccess, InferenceResourceSelectionVersion resourceScope, LlmConnection connection, Action<LlmAgentEvent> record, Action<string, bool> steerSettled, Func<CancellationToken, ValueTask<bool>> beforeResults, ClaudeRateLimitLog rateLimits, ILogger logger)
        {
            _rateLimits = rateLimits;
            _logger = logger;
            _process = process;
            _record = record;
            _steerSettled = steerSettled;
            _beforeResults = beforeResults;
            _returnRequests = returnRequests;
            _openingContext = opening.Context;
            _openingOmitted = opening.Omitted;
            _resourceAccess = resourceAccess;
            _resourceScope = resourceScope;
            ThreadId = threadId;
            SessionId = sessionId;
            _selectedModelId = initialModelId;
            _connection = connection;
            // Lambdas are used rather than values so that the bridge observes later changes to
            // _connection and _resourceAccess.
            _bridge = new McpToolBridge(McpServerName, tools, names, toolHandler, richRoute, richContent, () => _connection, () => _resourceAccess, resourceScope);
        }

        /// <summary>
        /// Even this constant answer enters _lifetime. Every public method here except Start does
        /// the same, and RunTurnAsync goes through _lifetime.StreamAsync instead.
        /// </summary>
        public Task<LlmAgentCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            return Task.FromResult(ClaudeNativeAgent.Capabilities);
        }

        // no preflight: the CLI compacts under its own authority
        public LlmCompactionResponsibility CompactionResponsibility => LlmCompactionResponsibility.Provider;

        public Task<LlmAgentCompactedEvent> CompactNowAsync(CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            throw NativeAgentContract.UnsupportedContext(operation.Token);
        }

        /// <summary>
        /// Checks for null, then reports a null model id with a diagnostic instead of throwing like
        /// the other context members.
        /// </summary>
        public Task<LlmRequestAccounting> MeasureContextAsync(LlmAgentContext proposedContext, CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            ArgumentNullException.ThrowIfNull(proposedContext);
            return Task.FromResult(new LlmRequestAccounting { ModelId = null, Diagnostic = "Provider-owned context does not support host replacement accounting." });
        }

        public Task<LlmAgentContextStatus> GetContextStatusAsync(LlmAgentTurnRequest? prospectiveTurn = null, CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            throw NativeAgentContract.UnsupportedContext(operation.Token);
        }

        public Task<LlmAgentContext> CaptureContextAsync(LlmAgentContextCaptureOptions? options = null, CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            throw NativeAgentContract.UnsupportedContext(operation.Token);
        }

        public Task ReplaceContextAsync(LlmAgentContext context, long expectedRevision, CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            throw NativeAgentContract.UnsupportedContext(operation.Token);
        }

        /// <summary>
        /// Returns the unsupported-continuation sequence rather than throwing, bound to the
        /// operation's token.
        /// </summary>
        public IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(LlmAgentTurnContinuation continuation, CancellationToken cancellationToken = default)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            return NativeAgentContract.UnsupportedContinuation(operation.Token);
        }

        /// <summary>
        /// Runs ReadAsync on the thread pool. The reader stops through _readerStop, not through any
        /// caller's token.
        /// </summary>
        public void Start() => _reader = Task.Run(() => ReadAsync(_readerStop.Token));

        public async Task InitializeAsync(string instructions, bool requestReasoningText, CancellationToken cancellationToken)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            // Rebinds the parameter so every later await observes the lifetime-linked token.
            cancellationToken = operation.Token;
            var request = new JsonObject { ["subtype"] = "initialize", ["systemPromptSnapshot"] = false };
            // Whitespace-only instructions are left out, and a non-blank prompt is sent as a
            // one-element array.
            if (!string.IsNullOrWhiteSpace(instructions)) request["systemPrompt"] = new JsonArray(instructions);
            // The MCP server is advertised only when tools exist. Its initialize and tools/list
            // results are supplied inline, keyed by McpServerName.
            if (_bridge.Tools.Count > 0)
            {
                request["sdkMcpServers"] = new JsonArray(McpServerName);
                request["sdkMcpServerManifests"] = new JsonObject
                {
                    [McpServerName] = new JsonObject
                    {
                        ["initializeResult"] = McpInitializeResult("2025-06-18"),
                        ["toolsListResult"] = McpToolsListResult(_bridge.Tools, _bridge.Names)
                    }
                };
            }
            var initialization = await SendControlRequestAsync(request, cancellationToken);
            // The catalog is replaced only when the reply is an object with a models property. In
            // every other case the previous catalog is kept. The with expression builds a new
            // connection record.
            if (initialization.ValueKind == JsonValueKind.Object
                && initialization.TryGetProperty("models", out _))
                _connection = _connection with { Catalog = ClaudeCliModelCatalog.Project(initialization, _connection.Catalog) };
            // The final check surfaces a cancellation that arrived after the last await completed.
            await SetThinkingDisplayAsync(requestReasoningText, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Enumeration runs ResumeTurnAsync inside the lifetime with the token it supplies.
        /// </summary>
        public IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(LlmAgentTurnRequest request, CancellationToken cancellationToken = default)
            => _lifetime.StreamAsync(token => ResumeTurnAsync(request, token), cancellationToken, null);

        /// <summary>
        /// The model id falls back from turn.ModelId to selectedModelId to an empty string. Content
        /// is ordered as turn instructions, input, notice, then schema guidance. For example,
        /// Instructions "be brief" with one input item, no notice and no schema gives two items:
        /// "Instructions for this turn:\nbe brief\n\n" followed by the input.
        /// </summary>
        private Task<(JsonArray Input, string Notice)> PrepareInputAsync(LlmAgentTurnRequest turn, string selectedModelId, LlmProviderCapabilities capabilities, CancellationToken token)
            => BuildInputAsync(turn.ModelId ?? selectedModelId ?? string.Empty, turn.Attachments, capabilities, _openingContext, notice =>
            [
                .. string.IsNullOrEmpty(turn.Instructions) ? Array.Empty<LlmAgentContent>() : [new LlmAgentTextContent("Instructions for this turn:\n" + turn.Instructions + "\n\n")],
                .. turn.Input,
                .. notice.Length == 0 ? Array.Empty<LlmAgentContent>() : [new LlmAgentTextContent(notice)],
                .. turn.OutputSchema is { } schema ? [new LlmAgentTextContent(StructuredOutput.Guidance(schema))] : Array.Empty<LlmAgentContent>()
            ], token);

        public Task SteerAsync(string turnId, IReadOnlyList<LlmAgentContent> input, IReadOnlyList<LlmMessageAttachment> attachments, CancellationToken cancellationToken = default)
        {
            // Each public steer gets a fresh GUID as its id.
            return SteerAsync(turnId, Guid.NewGuid().ToString(), input, attachments, cancellationToken);
        }

        internal async Task SteerAsync(string turnId, string steerId, IReadOnlyList<LlmAgentContent> input, IReadOnlyList<LlmMessageAttachment> attachments, CancellationToken cancellationToken)
        {
            using var operation = _lifetime.Enter(cancellationToken);
            cancellationToken = operation.Token;
            ArgumentNullException.ThrowIfNull(input);
            ArgumentNullException.ThrowIfNull(attachments);
            // An empty input list is rejected. Attachments alone cannot steer.
            if (input.Count == 0) throw new ArgumentException("Steering requires input.", nameof(input));
            string? modelId;
            // The model id is copied under the lock, and the input is built outside it because the
            // lock cannot be held across an await.
            using (_route.EnterScope()) modelId = _selectedModelId;
            // Capabilities are resolved for the copied model id. The opening context is passed as
            // null, so steers never repeat it.
            var steered = (await BuildInputAsync(modelId ?? string.Empty, attachments, ClaudeCliLlmClient.ResolveCapabilities(_connection, modelId), null,
                notice => [.. input, .. notice.Length == 0 ? Array.Empty<LlmAgentContent>() : [new LlmAgentTextContent(notice)]], cancellationToken)).Item1;
            HostTurn owner;
            using (_route.EnterScope())
            {
                // Once the session has recorded a failure, every steer rethrows that failure.
                if (_failure is { } failed) throw failed;
                // Looks at the current host turn first, then at the first written turn with the
                // same id. If neither matches, the turn is treated as inactive.
                owner = _host?.Id == turnId ? _host : _written.FirstOrDefault(candidate => candidate.Id == turnId)
                    ?? throw new ArgumentException("The requested turn is not active.", nameof(turnId));
                // Interrupted or abandoned turns get the same error as unknown ones.
                if (owner.Interrupted || owner.Abandoned) throw new ArgumentException("The requested turn is not active.", nameof(turnId));
                // Registered before writing so that replies can be routed to the owning turn.
                // Dictionary.Add throws when the steer id is already present.
                _steers.Add(steerId, owner);
            }
            try
            {
                // Sent with priority "next", the steer id as uuid, an empty session id and no
                // parent tool use.
                await WriteJsonLineAsync(new JsonObject
                {
                    ["type"] = "user",
                    ["session_id"] = string.Empty,
                    ["uuid"] = steerId,
                    ["priority"] = "next",
                    ["origin"] = new JsonObject { ["kind"] = "human" },
                    ["message"] = new JsonObject { ["role"] = "user", ["content"] = steered },
                    ["parent_tool_use_id"] = null
                }, cancellationToken);
            }
            catch
            {
                // Unregisters the steer so that a failed write leaves no stale routing entry, then
                // rethrows the original error.
                using (_route.EnterScope()) _steers.Remove(steerId);
                throw;
            }
        }
    }
}
