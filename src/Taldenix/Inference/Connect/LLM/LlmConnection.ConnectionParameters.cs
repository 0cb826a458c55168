namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Connection parameters for an LLM provider.
/// </summary>
/// <remarks>
/// Credentials (OAuth tokens, API keys) are typically opaque and
/// short-lived; consider routing them through a secret store rather
/// than plumbing them as raw strings.
/// </remarks>
public sealed record class LlmConnection
{
    /// <summary>
    /// Internal members are init-only, so a `with` copy of this record carries them along unless
    /// the copy sets them again. Code that derives a connection for another scope or credential
    /// must reset these fields itself.
    /// </summary>
    internal Taldenix.Inference.Connect.LLM.Internal.ILlmContinuationCodec? ContinuationCodec { get; init; }

    /// <summary>
    /// Null means no scope has been resolved. Set it together with `ContinuationCodec`, because a
    /// copy keeps whichever of the two it was not given.
    /// </summary>
    internal string? ResolvedContinuationScope { get; init; }

    /// <summary>
    /// Defaults to `Binding.None`, so a connection built from public members alone carries no
    /// account-usage binding.
    /// </summary>
    internal LlmAccountUsageObservations.Binding AccountUsageObservationBinding { get; init; } = LlmAccountUsageObservations.Binding.None;

    /// <summary>
    /// Cache state set together with `CacheAdmission`, `CacheOperation` and
    /// `CacheCredentialEvidence`. Null means no cache bindings are attached.
    /// </summary>
    internal Taldenix.Inference.Connect.LLM.Internal.GeminiCacheBindings? CacheBindings { get; init; }

    /// <summary>
    /// Has no initializer, unlike the usage binding, so it starts at the default value of
    /// `Admission` unless it is set explicitly.
    /// </summary>
    internal Taldenix.Inference.Connect.LLM.Internal.GeminiCacheBindings.Admission CacheAdmission { get; init; }

    internal Taldenix.Inference.Connect.LLM.Internal.ILlmContextCacheOperation? CacheOperation { get; init; }

    /// <summary>
    /// Kept apart from the public `Credential` so cache state can be tied to the credential in
    /// effect when it was set. A `with` copy that changes `Credential` leaves this value unchanged.
    /// </summary>
    internal string? CacheCredentialEvidence { get; init; }

    /// <summary>
    /// Null means no catalog is attached, which is distinct from an empty list.
    /// </summary>
    internal IReadOnlyList<LlmModel>? Catalog { get; init; }

    /// <summary>API version tag used on URL paths (e.g. <c>"v1"</c>, <c>"v1beta"</c>).</summary>
    public required string Version { get; init; }

    /// <summary>Wire transport used by this connection.</summary>
    public required LlmTransport Transport { get; init; }

    /// <summary>
    /// Scheme + host for the provider's REST endpoint,
    /// e.g. <c>"https://generativelanguage.googleapis.com"</c>.
    /// </summary>
    public required string Endpoint { get; init; }

    /// <summary>
    /// Optional domain root for llama.cpp's SDK-free Google tokenization facade,
    /// e.g. <c>"http://localhost:8080"</c>. When unset, llama-server uses
    /// <see cref="Endpoint"/>.
    /// </summary>
    public Uri? LlamaCppTokenizationEndpoint { get; init; }

    /// <summary>
    /// Credential material for the request. For the public Gemini REST
    /// API this is an API key; other dialects can interpret the field
    /// differently.
    /// </summary>
    public string? Credential { get; init; }

    /// <summary>Typed Vertex endpoint and token-provider configuration.</summary>
    public LlmVertexConfiguration? Vertex { get; init; }

    /// <summary>Typed Azure Foundry, deployment, and bearer-token configuration.</summary>
    public LlmAzureConfiguration? Azure { get; init; }

    /// <summary>Typed Agent Client Protocol runtime and session-policy configuration.</summary>
    public LlmAcpConfiguration? Acp { get; init; }

    /// <summary>Typed local GitHub Copilot runtime and session-policy configuration.</summary>
    public LlmCopilotConfiguration? Copilot { get; init; }

    /// <summary>Opaque platform-owned data for launching Core's agent-runtime child.</summary>
    public LlmAgentRuntimeLaunchInputs? RuntimeLaunchInputs { get; init; }

    /// <summary>Typed Chat Completions-compatible endpoint configuration.</summary>
    public LlmChatCompletionsConfiguration? ChatCompletions { get; init; }

    /// <summary>Typed xAI Grok endpoint and billing-provenance configuration.</summary>
    public XaiConnectionOptions? Xai { get; init; }

    /// <summary>Opaque adapter-owned HTTP headers, consumed by adapters that support them and never by Core security policy.</summary>
    public IReadOnlyDictionary<string, string> AdditionalHeaders { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Opaque per-request provider options, consumed by compatible dialects and never parsed by Core security policy.</summary>
    public IReadOnlyDictionary<string, System.Text.Json.JsonElement> ProviderOptions { get; init; } =
        new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);

    /// <summary>
    /// Connection-wide capability facts set at authoring time by product adapter
    /// code or local configuration. HTTP dialects treat these as configured overrides
    /// and do not infer ordinary OpenAI/xAI tool capability from transport/options.
    /// </summary>
    public LlmCapabilityOverrides CapabilityOverrides { get; init; } = LlmCapabilityOverrides.None;

    /// <summary>
    /// Per-model capability overrides keyed by request model ID.
    /// Unknown models under a recognized provider portal default to explicit absence.
    /// </summary>
    public IReadOnlyDictionary<string, LlmCapabilityOverrides> ModelCapabilityOverrides { get; init; } =
        new Dictionary<string, LlmCapabilityOverrides>(StringComparer.Ordinal);

    /// <summary>
    /// Per-model context-token limits keyed by request model ID.
    /// These values are process-local authoring facts supplied by adapter
    /// telemetry/configuration before any request capacity admission check.
    /// </summary>
    public IReadOnlyDictionary<string, long> LearnedContextLimits { get; init; } =
        new Dictionary<string, long>(StringComparer.Ordinal);
}
