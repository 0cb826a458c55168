/*
 * Decodes an agent session configuration from a provider handoff payload and checks it against the
 * captured provider binding. It then turns that configuration into options for opening a new agent
 * session or resuming a native one. Read has to produce the record first. Opening and Resuming
 * share its model, instructions, tools and limits, and they apply the same rules for the tool
 * handler and caller services.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Agent;

internal sealed record AgentSessionConfiguration(
    string ConnectionId,
    string ModelId,
    LlmAgentNativeRuntimeOptions Runtime,
    string Instructions,
    IReadOnlyList<LlmAgentToolDefinition> Tools,
    LlmAgentContextPolicy ContextPolicy,
    long ResourceOutputRetentionBytes,
    int MaxToolRounds)
{
    /// <summary>
    /// Returns the decoded record only after it passes both the format checks and the binding
    /// checks. Any mismatch throws instead of returning a partial result.
    /// </summary>
    internal static AgentSessionConfiguration Read(InferencePayload payload, SessionProviderHandoff provider, IInferencePayloadCodec codec)
    {
        var format = payload?.Format ?? throw new InvalidDataException("Provider handoff has no effective opening options.");
        // The kind string must match exactly, and the codec must also accept the format. Failing
        // either check raises a format exception.
        if (format.Kind != "inference.agent-session-configuration" || !codec.CanDecode(format)) throw new InferencePayloadFormatException(format);
        // A JSON null literal deserializes to null and is reported the same way as a missing
        // payload.
        var configuration = JsonSerializer.Deserialize(payload!.Content.Span, SessionsJson.Default.AgentSessionConfiguration) ?? throw new InvalidDataException("Provider handoff has no effective opening options.");
        provider.RequireIdentity();
        // The last clause compares two booleans. It throws when host-history restoration comes
        // with runtime options, or when any other restoration lacks them. In short, host history
        // requires Runtime to be null.
        var supplied = provider.Configuration;
        if (supplied is null || configuration.ConnectionId != supplied.Model.Route.ConnectionId || configuration.ModelId != supplied.Model.Route.ModelId || configuration.Tools is null
            || provider.Restoration == SessionProviderRestoration.HostHistory != configuration.Runtime is null)
            throw new InvalidOperationException("Provider opening options do not match the captured binding.");
        return configuration;
    }

    internal LlmAgentSessionOptions Opening(LlmAgentContext context, string threadId, string sessionId, LlmAgentToolHandler handler, ILlmConversationTranscript transcript, SessionResourceAccess resources)
    {
        // A missing context policy falls back to default settings. The tool-round cap becomes the
        // model iteration limit. Caller services stay null only when both transcript and resources
        // are absent. If either is given, both are carried, even when one of them is null.
        return new LlmAgentSessionOptions
        {
            Context = context, ThreadId = threadId, SessionId = sessionId, ModelId = ModelId, Runtime = Runtime,
            Instructions = Instructions, Tools = Tools, ToolHandler = HandlerFor(handler),
            ExecutionOptions = new LlmAgentExecutionOptions { MaxModelIterations = MaxToolRounds, ContextPolicy = ContextPolicy ?? new() },
            ResourceOutputRetentionBytes = ResourceOutputRetentionBytes,
            HostedTools = [new LlmImageGenerationTool()],
            CallerServices = transcript is null && resources is null ? null : new() { Transcript = transcript, Resources = resources }
        };
    }

    internal LlmAgentResumeOptions Resuming(LlmAgentContext context, LlmAgentToolHandler handler, ILlmConversationTranscript transcript, SessionResourceAccess resources)
    {
        // Has the same execution and caller-service mapping as Opening but carries no thread or
        // session ids. It throws when Runtime is null, which Read allows only for host-history
        // restoration.
        return new LlmAgentResumeOptions
        {
            Context = context, ModelId = ModelId, Runtime = Runtime ?? throw new InvalidOperationException("Native resume requires runtime options."),
            Instructions = Instructions, Tools = Tools, ToolHandler = HandlerFor(handler),
            ExecutionOptions = new LlmAgentExecutionOptions { MaxModelIterations = MaxToolRounds, ContextPolicy = ContextPolicy ?? new() },
            ResourceOutputRetentionBytes = ResourceOutputRetentionBytes, HostedTools = [new LlmImageGenerationTool()],
            CallerServices = transcript is null && resources is null ? null : new() { Transcript = transcript, Resources = resources }
        };
    }

    /// <summary>
    /// With an empty tool list, no handler is passed, even when one is supplied.
    /// </summary>
    private LlmAgentToolHandler HandlerFor(LlmAgentToolHandler handler) => Tools.Count > 0 ? handler : null;
}
