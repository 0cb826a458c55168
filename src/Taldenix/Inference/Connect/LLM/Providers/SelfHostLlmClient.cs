/*
 * Adapts a self-hosted inference engine to the connect-layer LLM client contract. The host
 * resolves an engine from the connection's endpoint, and common-layer models, capabilities and
 * results are mapped into connect-layer types. Model listing, capability lookup, streaming and
 * estimation all reject inadmissible connections through RuntimeInputAdmission before anything
 * else runs. Streaming validates twice: first against the host's synchronous capability lookup,
 * then against what the resolved engine reports for the model, before it forwards a converted
 * request. Context estimates are computed locally from the request text rather than by the engine.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class SelfHostLlmClient(ILlmSelfHost host) : ILlmClient, ILlmContextEstimator, IEngineOwnedContinuation
{
    /// <summary>
    /// The only collaborator; every engine lookup, capability query and engine listing goes through
    /// it.
    /// </summary>
    private ILlmSelfHost selfHost = host;

    public LlmTransport Transport => LlmTransport.SelfHost;
    public LlmProviderDefinition ProviderDefinition => SelfHostDefinition.Value;
    /// <summary>
    /// Reported alongside results from Estimate, which counts tokens with LocalTokenCount over
    /// concatenated request text.
    /// </summary>
    public string EstimateDiagnostic => "Estimated with a tokenizer that is not this model's; the CLI's own framing is not counted.";
    /// <summary>
    /// Passes straight to the host without validating any connection.
    /// </summary>
    public Task<IReadOnlyList<LlmSelfHostEngine>> ListEnginesAsync(CancellationToken cancellationToken) => selfHost.ListEnginesAsync(cancellationToken);

    public LlmProviderCapabilities GetCapabilities(LlmConnection connection, string? modelId = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Rejecting an inadmissible connection here keeps it from ever reaching the host.
        RuntimeInputAdmission.Validate(connection);
        var capabilities = selfHost.GetCapabilities(connection.Endpoint, modelId);
        // When the host has no capabilities for this endpoint and model, the fallback claims only
        // streaming, model listing and agent sessions with the shared Agent profile, leaving other
        // members at their defaults; otherwise the host's capabilities are mapped by ToConnect.
        return capabilities is null ? new() { SupportsStreaming = InferenceSupport.Supported, SupportsModelListing = InferenceSupport.Supported, SupportsAgentSessions = InferenceSupport.Supported, Agent = Agent } : ToConnect(capabilities);
    }

    public async Task<IReadOnlyList<LlmModel>> ListModelsAsync(LlmConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        RuntimeInputAdmission.Validate(connection);
        var inference = await selfHost.GetInferenceAsync(connection.Endpoint, cancellationToken).ConfigureAwait(false);
        // Refreshes the engine's model list on every call and maps each entry; per-model
        // capabilities stay null when the engine gives none, and context limits, output limits and
        // availability fields are copied unchanged.
        return [.. (await inference.RefreshModelsAsync(cancellationToken).ConfigureAwait(false)).Select(model => new LlmModel(model.Id, model.DisplayName, model.OwnedBy, model.Capabilities is null ? null : ToConnect(model.Capabilities)) { MaxContextTokens = model.MaxContextTokens, Availability = model.Availability, AvailabilityCheckedAt = model.AvailabilityCheckedAt, AvailabilityReason = model.AvailabilityReason, MaxOutputTokens = model.MaxOutputTokens })];
    }

    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmConnection connection, LlmChatRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);
        // Everything after this line, including the request handed to the engine, uses the
        // snapshot rather than the caller's object.
        request = ClientTools.Snapshot(request);
        ValidateOptions(connection, request);
        // This first pass uses the host's synchronous lookup, or its fallback, so tool problems
        // surface before an engine is resolved; GetCapabilities is called separately on each of
        // these two lines.
        HostedTools.Validate(request, GetCapabilities(connection, request.ModelId));
        ClientTools.Validate(request, GetCapabilities(connection, request.ModelId).SupportsShellTools != InferenceSupport.Unsupported);
        var inference = await selfHost.GetInferenceAsync(connection.Endpoint, cancellationToken).ConfigureAwait(false);
        // The engine's capabilities for the model can differ from the host lookup, so
        // ValidateEngineRequest repeats the tool checks against them and adds tool-use and
        // structured-output checks.
        var capabilities = await inference.GetCapabilitiesAsync(request.ModelId, cancellationToken).ConfigureAwait(false);
        var connectCapabilities = ToConnect(capabilities);
        ValidateEngineRequest(request, connectCapabilities);
        // Only completion events are rewrapped as LlmChatCompletionEvent with a mapped result;
        // every other event passes through as the engine produced it. The token reaches the engine
        // stream, and EnumeratorCancellation lets the enumerating caller's token flow in too.
        var events = inference.StreamAsync(ToCommon(request), cancellationToken).ConfigureAwait(false);
        await foreach (var item in events)
            yield return item is LlmCompletionEvent completion ? new LlmChatCompletionEvent(ToConnect(completion.Result)) : item;
    }

    /// <summary>
    /// Estimate runs before the ValueTask is built, so any exception it throws comes from this call
    /// directly rather than from the returned task.
    /// </summary>
    public ValueTask<ContextEstimate?> EstimateAsync(LlmConnection connection, LlmChatRequest request, IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources, CancellationToken cancellationToken)
        => ValueTask.FromResult(Estimate(connection, request, resources));

    private ContextEstimate? Estimate(LlmConnection connection, LlmChatRequest request, IReadOnlyDictionary<InferenceResourceReference, InferenceResourceDescriptor> resources)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);
        ValidateOptions(connection, request);
        var capabilities = GetCapabilities(connection, request.ModelId);
        ValidateEngineRequest(request, capabilities);
        // Null means no estimate: it is returned when the request holds content a plain-text count
        // cannot represent, which covers shell tools, calls or results, any attachment, and a
        // function result with structured content or a non-text part.
        if (request.Tools.Any(tool => tool is LlmShellTool) || request.Messages.Any(message => message.Attachments.Count > 0
                || message.ToolCalls.Any(call => call is LlmShellCall) || message.ToolResults.Any(result => result is LlmShellCallResult)
                || ClientTools.Functions(message.ToolResults).Any(result => result.Output.StructuredContent.HasValue
                    || result.Output.Parts.Any(part => part is not LlmToolOutputText))))
            return null;
        // Builds one newline-joined text: the instructions, then each message's content, function
        // call names with argument JSON and function result text parts, then tool definitions. For
        // instructions "Be brief" and a single message "Hi" with no tools, the counted text is "Be
        // brief\nHi"; null instructions leave the builder empty, so the text would start with the
        // newline.
        var text = new System.Text.StringBuilder(request.Instructions);
        foreach (var message in request.Messages)
        {
            text.Append('\n').Append(message.Content);
            foreach (var call in ClientTools.Functions(message.ToolCalls)) text.Append('\n').Append(call.Name).Append(call.ArgumentsJson);
            foreach (var result in ClientTools.Functions(message.ToolResults))
                foreach (var part in result.Output.Parts.OfType<LlmToolOutputText>()) text.Append('\n').Append(part.Text);
        }
        // Name, description and schema JSON are appended with no separator between them, as are
        // call names and arguments above.
        foreach (var tool in ClientTools.Functions(request.Tools)) text.Append('\n').Append(tool.Name).Append(tool.Description).Append(tool.InputSchema.GetRawText());
        // The count comes from a local tokenizer, not the model's, which is what
        // EstimateDiagnostic tells callers.
        return new ContextEstimate(LocalTokenCount.Count(text.ToString()), false, false);
    }

    /// <summary>
    /// Shared by StreamAsync and Estimate, and each check may throw. Shell tools pass ClientTools
    /// validation unless the capabilities mark them Unsupported. Structured output enforcement is
    /// resolved only when the request asks for structured output.
    /// </summary>
    private static void ValidateEngineRequest(LlmChatRequest request, LlmProviderCapabilities capabilities)
    {
        HostedTools.Validate(request, capabilities);
        ClientTools.Validate(request, capabilities.SupportsShellTools != InferenceSupport.Unsupported);
        LlmClientBase.ValidateToolUse(request, capabilities);
        if (request.StructuredOutput is { } output)
            StructuredOutput.ResolveEnforcement(output, capabilities);
    }

    private static void ValidateOptions(LlmConnection connection, LlmChatRequest request)
    {
        // Turns the first unsupported option into a NotSupportedException carrying its reason; the
        // option key is discarded here.
        if (UnsupportedOptions(connection, request) is (_, var reason)) throw new NotSupportedException(reason);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a connection carrying both
    /// headers and capability overrides reports only the headers. With a null request only
    /// connection checks can fail, because every request check then evaluates to false.
    /// </summary>
    internal static (string Option, string Reason)? UnsupportedOptions(LlmConnection connection, LlmChatRequest? request = null)
    {
        // An admission failure is returned as a tuple instead of propagating, so callers get the
        // same shape for every rejection.
        try { RuntimeInputAdmission.Validate(connection); }
        catch (NotSupportedException exception) { return ("self-host-runtime-inputs", exception.Message); }
        if (request?.ExplicitCache is not null) return ("self-host-explicit-cache", "SelfHost does not forward native provider cache receipts.");
        if (request?.Resources is not null) return ("self-host-resource-authority", "SelfHost does not materialize caller-owned resources.");
        // Rejects any attachment whose type is not exactly LlmAttachment and any tool result
        // holding a session resource part; comparing with true turns the null produced by a null
        // request into false.
        if (request?.Messages.Any(message => message.Attachments.Any(attachment => attachment is not LlmAttachment)
            || message.ToolResults.Any(result => result is LlmToolResult tool
                && tool.Output.Parts.Any(part => part is LlmToolOutputSessionResource))) == true)
            return ("self-host-resource-references", "SelfHost does not materialize referenced prompt or tool content.");
        // The lifted comparison yields false for a null request, so only connection options count
        // in that case.
        if (connection.ProviderOptions.Count > 0 || request?.ProviderOptions.Count > 0) return ("self-host-provider-options", "A SelfHost engine accepts no provider request options. Remove ProviderOptions from the connection and request.");
        if (connection.AdditionalHeaders.Count > 0) return ("self-host-headers", "A SelfHost engine accepts no HTTP headers. Remove AdditionalHeaders from the connection.");
        if (connection.CapabilityOverrides is not null || connection.ModelCapabilityOverrides.Count > 0) return ("self-host-capability-overrides", "A SelfHost engine owns its capabilities. Remove connection and model capability overrides.");
        return null;
    }

    /// <summary>
    /// A field-for-field copy into the common request; messages are rebuilt keeping role, content,
    /// continuation state, attachments, tool calls and tool results.
    /// </summary>
    private static LlmInferenceRequest ToCommon(LlmChatRequest request) => new()
    {
        ModelId = request.ModelId, Instructions = request.Instructions,
        Messages = [.. request.Messages.Select(message => new LlmMessage(message.Role, message.Content)
        { ContinuationState = message.ContinuationState, Attachments = message.Attachments, ToolCalls = message.ToolCalls, ToolResults = message.ToolResults })],
        Temperature = request.Temperature, TopP = request.TopP, TopK = request.TopK, Seed = request.Seed,
        PresencePenalty = request.PresencePenalty, FrequencyPenalty = request.FrequencyPenalty,
        StopSequences = request.StopSequences, MaxOutputTokens = request.MaxOutputTokens, ReasoningLevel = request.ReasoningLevel,
        StructuredOutput = request.StructuredOutput, Tools = request.Tools, HostedTools = request.HostedTools,
        MaxHostedTurns = request.MaxHostedTurns, ToolChoice = request.ToolChoice, AllowParallelToolCalls = request.AllowParallelToolCalls,
        UnboundContinuationState = request.UnboundContinuationState,
        ConversationKey = request.ConversationKey, PromptCache = request.PromptCache,
        ExplicitCache = request.ExplicitCache, Resources = request.Resources
    };

    /// <summary>
    /// Model id and revision come from the result's provenance and are null when provenance is
    /// absent; Diagnostics is newly constructed here instead of taken from the result.
    /// </summary>
    private static LlmChatResult ToConnect(LlmInferenceResult result) => new()
    {
        Text = result.Text, ModelId = result.Provenance?.ModelId, ModelRevision = result.Provenance?.ModelRevision, Refusal = result.Refusal,
        RefusalCategory = result.RefusalCategory,
        Status = result.Status, FinishReason = result.FinishReason,
        IncompleteReason = result.IncompleteReason, Usage = result.Usage,
        ContinuationState = result.ContinuationState, OmittedContinuationStateCount = result.OmittedContinuationStateCount,
        ToolCalls = result.ToolCalls, Citations = result.Citations, GeneratedResources = result.GeneratedResources, StructuredOutput = result.StructuredOutput,
        Diagnostics = new(200)
    };

    /// <summary>
    /// Shared by the fallback in GetCapabilities and by mapped capabilities, so both report the
    /// managed agent policy with RichContentSupported replaced.
    /// </summary>
    private static readonly LlmAgentCapabilities Agent = ManagedAgentPolicy.Capabilities with
    {
        RichContentSupported = new LlmRichContentSupported()
    };

    /// <summary>
    /// Copies the engine's values except a few fixed regardless of the engine: structured tool
    /// history, supported agent sessions and unsupported file references, while agent tool use
    /// mirrors SupportsToolUse.
    /// </summary>
    private static LlmProviderCapabilities ToConnect(LlmCapabilities capabilities) => new()
    {
        OutputLimitEnforcement = capabilities.OutputLimitEnforcement, SupportsStreaming = capabilities.SupportsStreaming,
        SupportsUsageDeltas = capabilities.SupportsUsageDeltas, SupportsReasoningText = capabilities.SupportsReasoningText,
        SupportsStreamingUsage = capabilities.SupportsStreamingUsage,
        SupportsModelListing = capabilities.SupportsModelListing, SupportsJsonSchema = capabilities.SupportsJsonSchema,
        SupportsJsonObject = capabilities.SupportsJsonObject, PromptCache = capabilities.PromptCache, ReasoningLevels = capabilities.ReasoningLevels, SupportsTemperature = capabilities.SupportsTemperature,
        SupportsTopP = capabilities.SupportsTopP, SupportsTopK = capabilities.SupportsTopK, SupportsSeed = capabilities.SupportsSeed,
        SupportsPresencePenalty = capabilities.SupportsPresencePenalty, SupportsFrequencyPenalty = capabilities.SupportsFrequencyPenalty,
        MaxStopSequences = capabilities.MaxStopSequences, SupportsToolUse = capabilities.SupportsToolUse,
        SupportsShellTools = capabilities.SupportsShellTools, Tools = capabilities.Tools, HostedTools = capabilities.HostedTools,
        ToolHistory = LlmToolHistory.Structured, SupportsAgentSessions = InferenceSupport.Supported,
        SupportsAgentToolUse = capabilities.SupportsToolUse, Agent = Agent, SupportsPromptImages = capabilities.SupportsPromptImages,
        SupportsPromptDocuments = capabilities.SupportsPromptDocuments, SupportsFileReferences = InferenceSupport.Unsupported
    };
}
