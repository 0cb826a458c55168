/*
 * Opens new Antigravity CLI agent conversations and reattaches existing ones. Both public entry
 * points check the connection, tool settings and runtime options, and normalize attachments in any
 * prior context. They then hand off to OpenConversationAsync. It builds an AntigravityConversation
 * around a callback that reads the data folder, opens the host tools and launches the agent
 * session with an introduction text. If opening fails, the conversation is disposed before the
 * exception propagates.
 */
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Starts and reattaches Antigravity CLI agent sessions.
/// </summary>
internal sealed class AntigravityAgentClient : ILlmAgentResumeClient
{
    private readonly IAntigravityCliSessionProcessFactory _processFactory;
    private readonly IAntigravityCliRunner _runner;
    private readonly AntigravityCliLlmClient _chat;
    private readonly LearnedModelContext _learned;
    private readonly ILlmDataFolder _dataFolder;

    /// <summary>
    /// Creates the Antigravity native-agent client from process and chat services.
    /// </summary>
    public AntigravityAgentClient(IAntigravityCliSessionProcessFactory processFactory, IAntigravityCliRunner runner, AntigravityCliLlmClient chat, LearnedModelContext learned, ILlmDataFolder dataFolder)
    {
        _processFactory = processFactory;
        _runner = runner;
        _chat = chat;
        _learned = learned;
        _dataFolder = dataFolder;
    }

    /// <inheritdoc />
    public LlmTransport Transport => LlmTransport.GoogleAntigravityCli;

    /// <inheritdoc />
    public async Task<ILlmAgentSession> StartSessionAsync(string connectionId, LlmConnection connection, LlmAgentSessionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        AntigravityCliLlmClient.ValidateConnection(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ModelId);
        // Tool and hosted-tool checks run before the runtime check, so an unsupported
        // ReturnRequests setting is reported ahead of a bad runtime policy.
        ValidateOpening(connection, options.ModelId, options.Tools, options.ToolHandler, options.ToolHandling, options.HostedTools, options.MaxHostedTurns);
        var runtime = ValidateRuntime(options.Runtime);
        // Without prior context the session starts from an empty LlmAgentContext; otherwise
        // entries carrying attachments are normalized for the chosen model.
        var history = options.Context is null ? new LlmAgentContext() : TextOnly(connection, options.ModelId, options.Context);
        return await OpenConversationAsync(connectionId, connection, options.ModelId, options.Instructions, options.ExecutionOptions, options.CallerServices, new HostToolSet(options.Tools, options.ToolHandler), runtime, history, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ILlmAgentSession> ResumeSessionAsync(string connectionId, LlmConnection connection, string threadId, LlmAgentResumeOptions? options = null, CancellationToken cancellationToken = default)
    {
        AntigravityCliLlmClient.ValidateConnection(connection);
        CliInfrastructure.ValidateThreadId(threadId);
        // A thread ID that passes the generic check but yields no Antigravity conversation ID is
        // rejected here, naming threadId.
        var conversationId = AntigravityProtocol.ConversationId(threadId) ?? throw new ArgumentException("The Antigravity conversation ID is not a valid identifier.", nameof(threadId));
        options ??= new LlmAgentResumeOptions();
        ValidateOpening(connection, options.ModelId, options.Tools, options.ToolHandler, options.ToolHandling, options.HostedTools, options.MaxHostedTurns);
        var runtime = ValidateRuntime(options.Runtime);
        // Resume options may omit the model, so the definition's default model ID is used both for
        // context normalization and for the launch.
        var modelId = options.ModelId ?? AntigravityDefinition.Value.DefaultModelId;
        var history = options.Context is null ? new LlmAgentContext() : TextOnly(connection, modelId, options.Context);
        return await OpenConversationAsync(connectionId, connection, modelId, options.Instructions, options.ExecutionOptions, options.CallerServices, new HostToolSet(options.Tools, options.ToolHandler), runtime, history, conversationId, cancellationToken);
    }

    private async Task<ILlmAgentSession> OpenConversationAsync(string connectionId, LlmConnection connection, string modelId, string? instructions, LlmAgentExecutionOptions? execution, LlmAgentCallerServices? callerServices, HostToolSet hostTools, LlmAgentNativeRuntimeOptions runtime, LlmAgentContext history, string? resumeConversationId, CancellationToken cancellationToken)
    {
        var executable = AntigravityCliLlmClient.ResolveExecutable(connection.Endpoint);
        var workingDirectory = CliInfrastructure.NormalizeWorkingDirectory(runtime.WorkingDirectory);
        var dataFolder = _dataFolder;
        var processFactory = _processFactory;
        var instructionText = instructions;
        // The callback gets the opening context, a conversation ID (null for a new conversation)
        // and a token, and returns the launched agent session.
        var conversation = new AntigravityConversation(connectionId, connection, _chat, _learned, modelId, execution, callerServices?.Transcript, history, resumeConversationId, async (opening, conversationId, token) =>
        {
            // Opening context is built only for a new conversation; when resuming, Introduction
            // receives just the instructions and no notice is passed.
            var openingContext = conversationId is null
                ? AgentOpeningContext.For(new LlmAgentSessionOptions { ModelId = modelId, Context = opening }, false)
                : null;
            // The data folder is read each time the callback runs, and its contents go to the
            // host-tool setup.
            var data = await dataFolder.ReadAsync(token);
            var hostClient = await AntigravityHostTools.OpenAsync(connection, modelId, hostTools.Tools, hostTools.Handler, callerServices?.Resources, _runner, executable, workingDirectory, data, token);
            return await AntigravityAgentSession.OpenAsync(processFactory, executable, workingDirectory, dataFolder, new AntigravityLaunch(modelId, null, null), conversationId, connection, hostClient, Introduction(instructionText, openingContext?.Text), openingContext?.Notice, token);
        });
        try
        {
            // If opening throws, including on cancellation, the conversation is disposed so
            // anything it started is released, and the original exception is rethrown unchanged.
            await conversation.OpenAsync(cancellationToken);
            return conversation;
        }
        catch
        {
            await conversation.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Entries without attachments are kept as they are. Each other entry is wrapped in a
    /// one-message chat request with role "user" and normalized against the model's capabilities.
    /// The normalized content and attachments then replace the originals, and the entry's other
    /// fields stay as they were.
    /// </summary>
    private static LlmAgentContext TextOnly(LlmConnection connection, string modelId, LlmAgentContext context)
    {
        var capabilities = AntigravityCliLlmClient.ResolveCapabilities(connection, modelId);
        return context with
        {
            Entries = [.. context.Entries.Select(entry =>
            {
                if (entry.Message.Attachments.Count == 0)
                {
                    return entry;
                }
                var normalized = LlmRequestNormalizer.Normalize(connection, new LlmChatRequest { ModelId = modelId, Messages = [new LlmChatMessage("user", entry.Message.Content) { Attachments = entry.Message.Attachments }] }, capabilities).Messages[0];
                return entry with { Message = entry.Message with { Content = normalized.Content, Attachments = normalized.Attachments } };
            })]
        };
    }

    /// <summary>
    /// ReturnRequests is refused because the CLI runs every host tool call itself. Hosted tools are
    /// first filtered by WithoutUnofferedImages against the offered hosted tools, then validated
    /// together with maxHostedTurns.
    /// </summary>
    private static void ValidateOpening(LlmConnection connection, string modelId, IReadOnlyList<LlmAgentClientToolDefinition> tools, LlmAgentToolHandler? toolHandler, LlmAgentToolHandling toolHandling, IReadOnlyList<LlmHostedTool>? hostedTools, int? maxHostedTurns)
    {
        ArgumentNullException.ThrowIfNull(tools);
        NativeAgentContract.ValidateConnection(connection, AntigravityNativeAgent.Capabilities, true, modelId, tools, toolHandler);
        if (toolHandling is LlmAgentToolHandling.ReturnRequests)
        {
            throw new NotSupportedException("Antigravity CLI runs each host tool call to its result; SupportsExternalToolHandoff is Unsupported.");
        }
        HostedTools.Validate(HostedTools.WithoutUnofferedImages(hostedTools, AntigravityNativeAgent.Capabilities.HostedTools), maxHostedTurns, AntigravityNativeAgent.Capabilities.HostedTools);
    }

    /// <summary>
    /// A missing runtime defaults to the process's current directory. The policy kind must be
    /// listed in SupportedRuntimePolicies, and ephemeral runs are refused.
    /// </summary>
    private static LlmAgentNativeRuntimeOptions ValidateRuntime(LlmAgentNativeRuntimeOptions? runtime)
    {
        runtime ??= new LlmAgentNativeRuntimeOptions { WorkingDirectory = Environment.CurrentDirectory };
        if (!AntigravityNativeAgent.Capabilities.SupportedRuntimePolicies.Contains(runtime.Policy.Kind))
        {
            throw new NotSupportedException($"Antigravity CLI does not accept a {runtime.Policy.Kind} runtime policy; check SupportedRuntimePolicies.");
        }
        if (runtime.Ephemeral)
        {
            throw new NotSupportedException("Antigravity CLI persists every conversation; Ephemeral is unsupported.");
        }
        return runtime;
    }

    /// <summary>
    /// Joins the non-empty parts with a blank line. For example, instructions "Be brief" with no
    /// opening gives "Instructions for this conversation:\nBe brief". When both are null or empty,
    /// the result is null.
    /// </summary>
    private static string? Introduction(string? instructions, string? opening)
    {
        var parts = new[]
        {
            string.IsNullOrEmpty(instructions) ? Array.Empty<string>() : ["Instructions for this conversation:\n" + instructions],
            string.IsNullOrEmpty(opening) ? Array.Empty<string>() : [opening]
        }.SelectMany(static part => part).ToArray();
        return parts.Length == 0 ? null : string.Join("\n\n", parts);
    }

    /// <summary>
    /// Carries the tool list and its handler together into the open callback.
    /// </summary>
    private sealed record HostToolSet(IReadOnlyList<LlmAgentClientToolDefinition> Tools, LlmAgentToolHandler? Handler);
}
