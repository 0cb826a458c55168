using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.Logging;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Hosts <c>claude</c> in non-interactive <c>stream-json</c> mode as a persistent turn-level agent session.
/// </summary>
/// <remarks>
/// <para>
/// Claude owns its model, workspace tools, shell execution, session persistence, and permissions.
/// </para>
/// <para>
/// An ephemeral session and one whose client hosts the tools are not persisted by the vendor.
/// </para>
/// <para>
/// A client-hosted tool is offered to the model as an MCP tool from a local server the vendor is pointed at;
/// only those tools are granted when any are present.
/// </para>
/// </remarks>
/// <param name="processFactory">Creates the persistent Claude Code process.</param>
/// <param name="chat">Model selection and validation cache.</param>
/// <param name="learned">Context windows learned from the vendor.</param>
/// <param name="rateLimits">Records the vendor's rate-limit reports.</param>
/// <param name="logger">Receives session diagnostics; must not contain prompts or responses.</param>
internal sealed partial class ClaudeAgentClient(
    IClaudeCliSessionProcessFactory processFactory,
    ClaudeCliLlmClient chat,
    LearnedModelContext learned,
    ClaudeRateLimitLog rateLimits,
    ILogger<ClaudeAgentClient> logger) : ILlmAgentResumeClient
{
    /// <summary>The fixed name under which the vendor addresses the in-process server carrying client tools.</summary>
    /// <remarks>
    /// Its qualified form is what the tool is granted and what a call arrives under.
    /// </remarks>
    private const string McpServerName = "taldenix-inference-connect";

    private ClaudeCliLlmClient Chat => chat;

    private LearnedModelContext Learned => learned;

    private IClaudeCliSessionProcessFactory Processes => processFactory;

    private ILogger Logger => logger;

    [LoggerMessage(Level = LogLevel.Warning, Message = "Claude output on thread {ThreadId} came with no echo of written turn {TurnId}; it continues that turn")]
    private static partial void LogWrittenTurnAdopted(ILogger logger, string threadId, string turnId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude started its own turn {TurnId} on thread {ThreadId} with no written turn waiting")]
    private static partial void LogProviderTurnStarted(ILogger logger, string threadId, string turnId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Claude reported result {Subtype} on thread {ThreadId} with no turn running")]
    private static partial void LogResultWithoutTurn(ILogger logger, string threadId, string subtype);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude turn {TurnId} on thread {ThreadId} (written {Written}) reported result {Subtype}, stop {StopReason}, queued turns {QueuedTurns}, waits for a steer {WaitsForSteer}")]
    private static partial void LogTurnResult(ILogger logger, string threadId, string turnId, bool written, string subtype, string stopReason, int queuedTurns, bool waitsForSteer);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude context on {ConnectionId} thread {ThreadId} at {Point}: model {ModelId}, {UsedTokens} of {WindowTokens} tokens, compaction needed {NeedsCompaction}; window is the smallest of listed {ListedTokens}, learned {LearnedTokens}, policy cap {CapTokens}")]
    private static partial void LogContextStatus(ILogger logger, string connectionId, string threadId, string point, string modelId, long? usedTokens, long? windowTokens, bool? needsCompaction, long? listedTokens, long? learnedTokens, long? capTokens);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude summary request on {ConnectionId} thread {ThreadId} started with {Characters} characters")]
    private static partial void LogSummaryStarted(ILogger logger, string connectionId, string threadId, long characters);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude summary request on {ConnectionId} thread {ThreadId} of {Characters} characters {Outcome} after {Seconds:0} seconds")]
    private static partial void LogSummaryEnded(ILogger logger, string connectionId, string threadId, long characters, double seconds, string outcome);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude compaction on {ConnectionId} thread {ThreadId} ({Reason}): model {ModelId}, {DroppedEntries} entries replaced by the summary, {ShortenedResults} tool results shortened; target {TargetTokens}, trigger {TriggerTokens}, window {WindowTokens} tokens")]
    private static partial void LogCompaction(ILogger logger, string connectionId, string threadId, string reason, string modelId, int? droppedEntries, int shortenedResults, long targetTokens, long triggerTokens, long windowTokens);

    /// <inheritdoc />
    public LlmTransport Transport => LlmTransport.AnthropicClaudeCli;

    /// <inheritdoc />
    public Task<ILlmAgentSession> StartSessionAsync(string connectionId, LlmConnection connection, LlmAgentSessionOptions options, CancellationToken cancellationToken = default) =>
        OpenConversationAsync(connectionId, connection, options, resumeThreadId: null, cancellationToken);

    /// <inheritdoc />
    public Task<ILlmAgentSession> ResumeSessionAsync(string connectionId, LlmConnection connection, string threadId, LlmAgentResumeOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The thread id is checked before any options are copied or any process work begins.
        CliInfrastructure.ValidateThreadId(threadId);
        // With no options, ModelId becomes empty, and ValidateOptions then rejects the resume. A
        // resumed session therefore still needs an explicit model id.
        options ??= new LlmAgentResumeOptions();
        return OpenConversationAsync(
            connectionId,
            connection,
            new LlmAgentSessionOptions
            {
                ModelId = options.ModelId ?? string.Empty,
                Context = options.Context,
                ExecutionOptions = options.ExecutionOptions,
                Runtime = options.Runtime,
                Instructions = options.Instructions,
                Tools = options.Tools,
                CallerServices = options.CallerServices,
                HostedTools = options.HostedTools,
                MaxHostedTurns = options.MaxHostedTurns,
                ToolHandler = options.ToolHandler,
                ToolHandling = options.ToolHandling,
                SkillFolders = options.SkillFolders,
                FallbackModelIds = options.FallbackModelIds,
                ResourceOutputRetentionBytes = options.ResourceOutputRetentionBytes
            },
            threadId,
            cancellationToken);
    }

    private async Task<ILlmAgentSession> OpenConversationAsync(string connectionId, LlmConnection connection, LlmAgentSessionOptions options, string? resumeThreadId, CancellationToken cancellationToken)
    {
        // Callers do not share mutable tool collections with the live conversation.
        options = ClientTools.Snapshot(options);
        // Images the vendor's hosted tools do not offer are removed first, so validation below
        // judges only the tools that are actually passed on.
        options = options with { HostedTools = HostedTools.WithoutUnofferedImages(options.HostedTools, ClaudeNativeAgent.Capabilities.HostedTools) };
        HostedTools.Validate(options.HostedTools, options.MaxHostedTurns, ClaudeNativeAgent.Capabilities.HostedTools);
        var workingDirectory = options.Runtime?.WorkingDirectory ?? Environment.CurrentDirectory;
        var ephemeral = options.Runtime?.Ephemeral ?? false;
        // A conversation whose client hosts the tools is not persisted either.
        var clientHostsTools = ephemeral || options.ToolHandling == LlmAgentToolHandling.ReturnRequests;
        NativeAgentContract.ValidateConnection(connection, ClaudeNativeAgent.Capabilities, true, options.ModelId, options.Tools, options.ToolHandler);
        ClaudeCliConfiguration.ValidateConnection(connection);
        // This rejects a blank model id or an unusable working directory before anything is
        // spawned.
        ValidateOptions(options.ModelId, workingDirectory);
        options = AgentAbilityTools.Apply(options);
        // Continuation state is stripped from the caller's context, so only the prior conversation
        // content opens the session.
        var opening = options.Context is null
            ? new LlmAgentContext()
            : ManagedAgentContext.WithoutContinuationState(options.Context, true).Context;
        var session = new ClaudeConversation(
            this,
            connectionId,
            connection,
            options,
            workingDirectory,
            clientHostsTools,
            opening,
            resumeThreadId);
        await session.OpenAsync(cancellationToken);
        return session;
    }

    private static async Task<(LlmAgentContext? Context, InferenceResourceSelectionVersion? Scope)> ReadResourceScopeAsync(
        IInferenceResourceAccess? access,
        LlmAgentContext? context,
        CancellationToken token)
    {
        if (access is not null)
        {
            // Use the same strict, reference-only scope preparation as every provider. One selection
            // snapshot proves every context descriptor against the host sandbox and pins the prompt render.
            var selection = await LlmResourcePreparation.ReadSelectionAsync(
                access,
                () => { },
                token);
            // The same selection snapshot is used to adopt the context and to validate it, so
            // descriptors and the prompt render agree on one revision.
            var adopted = LlmResourcePreparation.Adopt(context ?? new LlmAgentContext(), selection);
            await LlmResourcePreparation.ValidateContextAsync(adopted, selection, access, () => { }, token);
            LlmAttachments.ValidateReferences(
                new LlmChatRequest { ModelId = string.Empty, Messages = [.. adopted.Entries.Select(entry => entry.Message)] },
                requireBoundReferences: true);
            foreach (var entry in adopted.Entries)
            {
                LlmAttachments.Validate(entry.Message.Attachments, resolveReferences: true, exposeResources: true, location: "context");
            }

            // When the caller supplied no context, null stays null, but the host's selection
            // version is still returned as the scope.
            return (context is null ? null : adopted, new InferenceResourceSelectionVersion(
                selection.WorkspaceId,
                selection.SessionId,
                selection.Revision));
        }

        // Without a sandbox no request can be proven and no external resource can cross into either a
        // caller or model context. Fail closed before prompt construction so descriptors and provider
        // calls cannot diverge.
        if (context is null)
        {
            // With no sandbox and no context, there is nothing to prove, so neither a context nor
            // a scope is returned.
            return (null, null);
        }

        // Without a sandbox, the context is adopted with no selection, and only runtime resources
        // are allowed to pass.
        var local = LlmResourcePreparation.Adopt(context, null);
        ManagedAgentContext.ValidateRuntimeResources(local);
        return (local, null);
    }

    private async Task<ClaudeAgentSession> OpenInnerAsync(
        string connectionId,
        LlmConnection connection,
        LlmAgentSessionOptions options,
        string workingDirectory,
        bool ephemeral,
        LlmAgentContext opening,
        (string ThreadId, bool Resume)? identity,
        Action<LlmAgentEvent>? record,
        Action<string, bool>? steerSettled,
        Func<CancellationToken, ValueTask<bool>>? beforeResults,
        CancellationToken cancellationToken)
    {
        // A fresh session gets a new GUID as its thread id. The same id is later passed as both
        // ids of the session and as the vendor's `--session-id` or `--resume` value, so the vendor
        // session and the thread always share one identifier.
        var threadId = identity?.ThreadId ?? Guid.NewGuid().ToString();
        var modelId = options.ModelId;
        // Duplicate tool names keep their first definition, compared ordinally.
        List<LlmAgentToolDefinition> toolList = [];
        // Client tools are deduplicated by name before any native names are created, so each name
        // maps to exactly one definition.
        toolList.AddRange(ClientTools.Functions(options.Tools).DistinctBy(tool => tool.Name, StringComparer.Ordinal));
        IReadOnlyList<LlmAgentToolDefinition> tools = toolList.AsReadOnly();
        // An opening with no entries, no selection version and no selected resources is validated
        // as no context at all, rather than as an empty context.
        var continuationBeforeOpening = opening.Entries.Count == 0 &&
                                        opening.ResourceSelectionVersion is null &&
                                        opening.SelectedResources.Count == 0;
        var (openingContext, referenceCount) = AgentOpeningContext.Validate(
            options with { Context = continuationBeforeOpening ? null : opening }, true);
        // Validation adopted and normalized every declared resource. Local (CLI) callers never observe
        // them, and remote callers rebuild the opening tail from the host's selection snapshot below.
        if (options.CallerServices?.Resources is null && openingContext is not null)
        {
            // The call is made only for its validation side effects on local callers; its result
            // is not kept.
            AgentOpeningContext.From(openingContext, referenceCount, carriesAttachments: true);
        }

        var resourceAccess = options.CallerServices?.Resources;
        var normalizedDirectory = CliInfrastructure.NormalizeWorkingDirectory(workingDirectory);
        var capabilities = ClaudeCliLlmClient.ResolveCapabilities(connection, modelId);
        // The native names must satisfy the MCP bridge's naming rule. The allowed list and
        // incoming calls both go through this mapping.
        var names = LlmToolNames.Create(tools.Select(static tool => tool.Name), McpToolBridge.IsValidToolName);
        var arguments = BuildArguments(
            threadId,
            identity?.Resume == true,
            modelId,
            tools,
            names,
            ephemeral: ephemeral,
            requestReasoningText: capabilities.SupportsReasoningText != InferenceSupport.Unsupported,
            fallbackModelIds: options.FallbackModelIds,
            execution: options.ExecutionOptions is { } execution ? ManagedAgentPolicy.Normalize(execution, connection.Catalog?.FirstOrDefault(model => model.Id == modelId)!) : null);

        // The resource scope is read after the arguments are built but before the process starts.
        // If the selection, its descriptors or the attachment references fail validation, no
        // process is spawned. The asserted context replaces the opening context, so the session
        // sees only what passed.
        var (asserted, resourceScope) = await ReadResourceScopeAsync(resourceAccess, openingContext, cancellationToken);
        openingContext = asserted;
        IClaudeCliSessionProcess process;
        try
        {
            process = await processFactory.StartAsync(
                new ClaudeCliSessionInvocation(
                    ClaudeCliConfiguration.ResolveExecutable(connection.Endpoint),
                    arguments,
                    normalizedDirectory)
                { AccountToken = ClaudeCliEnvironment.AccountToken(LlmCredential.Parse(connection.Credential)) }, cancellationToken);
        }
        catch (ClaudeCliUnavailableException error)
        {
            throw ClaudeCliConfiguration.Unavailable(error);
        }

        // The thread id is passed twice because the session tracks both its own id and the
        // vendor's session id, and here they are the same value.
        var session = new ClaudeAgentSession(
            process,
            threadId,
            threadId,
            modelId,
            tools,
            names,
            options.ToolHandler,
            options.ToolHandling == LlmAgentToolHandling.ReturnRequests,
            ClaudeNativeAgent.Capabilities.RichContentSupported.For(connection, null),
            ClaudeNativeAgent.Capabilities.RichContentSupported.For(connection, modelId),
            (openingContext, referenceCount),
            resourceAccess,
            resourceScope,
            connection,
            record,
            steerSettled,
            beforeResults,
            rateLimits,
            logger);
        try
        {
            // The session starts reading process output before initialization sends the
            // instructions, so replies to initialization are not missed.
            session.Start();
            await session.InitializeAsync(options.Instructions, requestReasoningText: capabilities.SupportsReasoningText != InferenceSupport.Unsupported, cancellationToken);
            return session;
        }
        catch (Exception original)
        {
            // If startup or initialization fails, the half-built session is disposed so the vendor
            // process does not outlive the failure. If disposal also throws, both errors travel
            // together in an AggregateException. Otherwise the original exception is rethrown with
            // its stack intact.
            try { await session.DisposeAsync(); }
            catch (Exception asynchronous) { throw new AggregateException(original, asynchronous); }
            throw;
        }
    }

    /// <summary>Builds the persistent turn-level command line, preserving caller argument order exactly.</summary>
    private static List<string> BuildArguments(
        string threadId,
        bool resume,
        string modelId,
        IReadOnlyList<LlmAgentToolDefinition> tools,
        LlmToolNames names,
        bool ephemeral,
        bool requestReasoningText,
        IReadOnlyList<string> fallbackModelIds,
        LlmAgentExecutionOptions? execution)
    {
        // One-shot output is intentionally not used because it returns only one result and exits.
        List<string> arguments =
        [
            "--verbose",
            "--input-format", "stream-json",
            "--output-format", "stream-json",
            "--replay-user-messages",
            "--include-partial-messages",
            .. ClaudeCliConfiguration.IsolationArguments,
            // `dontAsk` denies whatever the granted list does not cover.
            "--permission-mode", "dontAsk"
        ];
        // Set explicitly so a value in the user's own settings cannot decide whether reasoning summaries
        // are shown.
        arguments.AddRange([
            "--settings", new JsonObject { ["showThinkingSummaries"] = requestReasoningText }.ToJsonString()
        ]);
        // A blank model id adds no `--model`. ValidateOptions has already rejected that case on
        // every path shown.
        if (!string.IsNullOrWhiteSpace(modelId))
        {
            arguments.AddRange(["--model", modelId]);
        }

        // With no client tools, no `--allowedTools` is passed. `dontAsk` plus the vendor's own
        // configuration then decides which tools the model may use.
        if (tools.Count > 0)
        {
            // Only the client tools, addressed through the in-process MCP server by their native names,
            // are granted.
            arguments.Add("--allowedTools");
            // Example: a tool whose native name is "search" is granted as
            // "mcp__taldenix-inference-connect__search".
            arguments.Add(string.Join(
                ',',
                tools.Select(tool => McpToolName(names.Native(tool.Name)))));
        }

        // The equals-sign form keeps the id in the same argument as its flag.
        arguments.Add(resume ? "--resume=" + threadId : "--session-id=" + threadId);

        if (ephemeral)
        {
            // A conversation that will never be read back is not kept.
            arguments.Add("--no-session-persistence");
        }

        // Fallback models other than the primary one, each named once.
        var fallbacks = fallbackModelIds.Where(id => !string.Equals(id, modelId, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (fallbacks.Length > 0)
        {
            arguments.AddRange(["--fallback-model", string.Join(',', fallbacks)]);
        }

        if (execution is not null)
        {
            // The execution policy's model-iteration cap becomes the vendor's turn limit, set at spawn.
            arguments.AddRange(["--max-turns", execution.MaxModelIterations.ToString(CultureInfo.InvariantCulture)]);
        }

        return arguments;
    }

    /// <summary>Rejects a logically impossible configuration before any process is spawned.</summary>
    private static void ValidateOptions(string modelId, string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            throw new ArgumentException("A model id is required.", nameof(modelId));
        }

        // Normalization is called only for its checks here; its result is discarded, and the
        // normalized form is computed again when the process is launched.
        CliInfrastructure.NormalizeWorkingDirectory(workingDirectory);
    }

    /// <summary>Extracts Claude's reported prompt size and vendor limit from a refusal detail.</summary>
    /// <remarks>
    /// The vendor's own words, since the vendor has no structured form for this refusal. A match yields both
    /// numbers; anything else yields neither.
    /// </remarks>
    internal static (long? Prompt, long? Limit) ReadRefusalSizes(string? detail)
    {
        // A null detail is matched as an empty string, so it yields (null, null). For example,
        // "~12345 tokens (limit 10000)" yields (12345, 10000). The leading tilde is optional and
        // is not part of the number.
        var match = RefusalSizes().Match(detail ?? string.Empty);
        return match.Success
            ? (long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
            : (null, null);
    }

    /// <summary>The vendor's oversized-request sentence, which carries the prompt size and the vendor limit.</summary>
    [GeneratedRegex(@"~?(\d+) tokens \(limit (\d+)\)")]
    private static partial Regex RefusalSizes();

    /// <summary>The qualified name under which the vendor grants and calls a client tool.</summary>
    private static string McpToolName(string toolName) => "mcp__" + McpServerName + "__" + toolName;
}
