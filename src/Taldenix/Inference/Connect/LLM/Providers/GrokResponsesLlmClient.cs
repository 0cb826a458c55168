namespace Taldenix.Inference.Connect.LLM.Providers;

using System.Collections.Frozen;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Grok Responses SSE client and <see cref="ILlmProvider"/> implementation.</summary>
internal sealed class GrokResponsesLlmClient(HttpClient http)
    : ResponsesLlmClientBase(http),
        ILlmCatalogCapabilities,
        IExternalLlmAuthenticationProbe,
        ILlmCredentialAdmissionPolicy,
        ILlmAccountUsageClient,
        ILlmStepRetryPolicy,
        ILlmUnauthorizedRenewal,
        ILlmSessionHostedTools
{
    /// <summary>
    /// Wire fields the client writes from typed request and connection properties. A provider
    /// option with one of these keys is refused, so it cannot override them. Matching is ordinal,
    /// so a key that differs only in case does not match.
    /// </summary>
    private static readonly FrozenSet<string> ReservedOptions = FrozenSet.ToFrozenSet(new[]
    {
        "model", "input", "stream", "store", "include", "previous_response_id", "service_tier",
        "instructions", "temperature", "top_p", "top_k", "seed",
        "presence_penalty", "frequency_penalty", "stop", "stop_sequences", "max_output_tokens",
        "reasoning", "reasoning_effort", "tools", "tool_choice", "parallel_tool_calls", "text",
        "prompt_cache_key", "background", "deferred", "agent_count", "max_turns",
        "no_inline_citations", "stream_tool_calls"
    }, StringComparer.Ordinal);

    /// <summary>The hosted tools a session advertises: web search, which every Grok model serves.</summary>
    public IReadOnlyList<LlmHostedTool> SessionHostedTools { get; } = [new LlmWebSearchTool()];

    /// <summary>
    /// Resolves the structured-output enforcement against xAI's schema limits.
    /// </summary>
    protected override LlmStructuredOutputEnforcement? ResolveStructuredOutputEnforcement(
        LlmConnection connection, LlmChatRequest request, LlmProviderCapabilities capabilities)
        => XaiSchemaLimits.ResolveEnforcement(request.StructuredOutput, capabilities);
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes. An image of exactly this size passes, and one more byte
    /// is refused. The same limit is advertised as MaxAttachmentBytes.
    /// </summary>
    private const int MaxImageBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Regular tools and hosted tools count together against this limit.
    /// </summary>
    private const int MaxWireTools = 350;
    /// <summary>
    /// Applies to each domain filter on its own, not to their sum.
    /// </summary>
    private const int MaxDomains = 5;
    /// <summary>
    /// StreamClock returns this field, so the SSE idle timeout is measured against it.
    /// </summary>
    private TimeProvider clock = TimeProvider.System;

    /// <inheritdoc/>
    public LlmStepRetry Decide(Exception error, LlmStepRetryContext context)
        => XaiStepRetryPolicy.Decide(error, context, Random.Shared.NextDouble);

    /// <summary>
    /// The clock the SSE idle timeout is measured against.
    /// </summary>
    protected override TimeProvider StreamClock => clock;

    /// <summary>The Grok idle timeout comes from the model profile, 600 s when the profile names none.</summary>
    protected override ResponsesStreamIdle? StreamIdle(LlmConnection connection, string modelId)
        => new ResponsesStreamIdle(
            XaiModelProfiles.Get(connection, modelId).IdleTimeout ?? TimeSpan.FromSeconds(600),
            "grok_stream_idle_timeout");

    /// <summary>
    /// The proof codec for Grok, owned by <see cref="XaiReplay"/>.
    /// </summary>
    public override ILlmContinuationCodec ContinuationCodec => XaiReplay.Codec;

    /// <summary>
    /// Grok's hosted-tool observer is <see cref="XaiHostedToolsObserver"/>.
    /// </summary>
    protected override ResponsesHostedToolObserver CreateHostedToolObserver(Func<Exception> malformed)
        => new XaiHostedToolsObserver(malformed);

    /// <summary>
    /// Grok's terminal failure envelope is always retryable (<paramref name="errorEvent"/> is not consulted).
    /// </summary>
    protected override bool RetriesStreamError(JsonElement errorEvent) => true;

    /// <summary>
    /// Surfaces a confident repetition signal on the stream as a provider failure, so the turn stops
    /// rather than completing repeated content.
    /// </summary>
    protected override Exception? ObserveStreamEvent(string type, JsonElement root, HttpResponseMessage response)
        => type == "response.doom_loop_check" && XaiRepetitionCheck.IsConfident(root) ? RepetitionFailure(response) : null;

    /// <summary>
    /// The terminal object (the <c>response</c> payload when present, the event root otherwise) reports
    /// the signal.
    /// </summary>
    protected override Exception? ObserveTerminalResponse(JsonElement terminalEvent, HttpResponseMessage response)
        => XaiRepetitionCheck.IsConfident(LlmJson.GetObject(terminalEvent, "response") ?? terminalEvent)
            ? RepetitionFailure(response)
            : null;

    /// <summary>The provider failure a repetition signal surfaces as.</summary>
    private LlmProviderException RepetitionFailure(HttpResponseMessage response)
        => new LlmProviderException(
            "Grok kept repeating itself; the turn stopped.",
            Transport, response.StatusCode, "grok_repetition_loop", null);

    /// <summary>Grok is served over its own Responses transport (<see cref="LlmTransport.XaiResponses"/>), the one its definition and endpoint check name.</summary>
    public override LlmTransport Transport => LlmTransport.XaiResponses;

    /// <summary>Grok provider identity, transports, default endpoints, and model metadata.</summary>
    public override LlmProviderDefinition ProviderDefinition => GrokDefinition.Value;

    /// <summary>Grok's Responses stream offers no usage deltas.</summary>
    protected override bool OffersUsageDeltas => false;

    /// <summary>Grok supports prepared resources.</summary>
    protected override bool SupportsResourcePreparation => true;

    /// <summary>
    /// Grok's default capabilities. Per-model reasoning levels, tool-call argument streaming, and hosted tools
    /// are derived in GetCapabilities from the model profile.
    /// </summary>
    /// <inheritdoc/>
    protected override LlmProviderCapabilities DefaultCapabilities { get; } =
        new()
        {
            SupportsStreaming = InferenceSupport.Supported,
            SupportsStreamingUsage = InferenceSupport.Supported,
            SupportsModelListing = InferenceSupport.Supported,
            SupportsToolUse = InferenceSupport.Supported,
            SupportsTopK = InferenceSupport.Unsupported,
            SupportsSeed = InferenceSupport.Supported,
            SupportsPresencePenalty = InferenceSupport.Supported,
            SupportsFrequencyPenalty = InferenceSupport.Supported,
            MaxStopSequences = 0,
            Tools = new LlmToolCapabilities
            {
                ChoiceModes = FrozenSet.ToFrozenSet(Enum.GetValues<LlmToolChoiceMode>()),
                SupportsParallelCalls = InferenceSupport.Supported,
                SupportsParallelCallControl = InferenceSupport.Supported
            },
            HostedTools = FrozenSet.ToFrozenSet(new[]
            {
                LlmHostedToolKind.WebSearch,
                LlmHostedToolKind.DocumentSearch
            }),
            SupportsPromptImages = InferenceSupport.Supported,
            SupportsPromptDocuments = InferenceSupport.Supported,
            RichContentSupported = new LlmRichContentSupported
            {
                Images = LlmRichContentCarriage.Native,
                MaxBinaryBytes = MaxImageBytes
            },
            SupportsAccountUsage = InferenceSupport.Supported,
            ServiceTiers = FrozenSet.ToFrozenSet(new HashSet<LlmServiceTier>())
        };

    void ILlmCredentialAdmissionPolicy.ValidateCredential(Taldenix.Inference.Connect.LLM.LlmConnection connection)
    {
        // The same check runs in ValidateAdditionalRequest, so admission and each request apply
        // one credential rule.
        XaiRequestHeaders.Require(connection);
    }

    /// <summary>
    /// Checks whether the configured xAI credential is recognized without sending a request.
    /// </summary>
    public Task<ExternalAuthenticationState> CheckAuthenticationAsync(Taldenix.Inference.Connect.LLM.LlmConnection connection, CancellationToken cancellationToken = default)
        => Task.FromResult(XaiAuthorization.IsValid(Taldenix.Inference.Connect.LLM.LlmCredential.Parse(connection.Credential))
            ? ExternalAuthenticationState.SignedIn
            : ExternalAuthenticationState.SignedOut);

    /// <summary>
    /// Applies the model's <see cref="XaiModelProfiles"/> entry: its reasoning levels, whether it streams
    /// tool-call argument deltas, and which hosted tools it serves.
    /// </summary>
    /// <inheritdoc/>
    public override LlmProviderCapabilities GetCapabilities(LlmConnection connection, string? modelId = null)
    {
        // The endpoint is checked before the profile lookup. Every capability query on a bad
        // endpoint therefore fails, including those made by payload building and validation.
        XaiRequestHeaders.ValidateEndpoint(connection);
        XaiModelProfile profile = XaiModelProfiles.Get(connection, modelId);
        // Overrides are applied over the defaults, with the profile's reasoning levels already
        // set, so an override can still change the reasoning levels.
        var capabilities = LlmCapabilityOverrideLookup.Apply(
            DefaultCapabilities with { ReasoningLevels = profile.ReasoningLevels },
            connection, modelId, OffersUsageDeltas);
        // The fixed Grok settings are written again after the overrides. A connection override
        // cannot enable top_k, stop sequences or service tiers, or disable seed and the penalties.
        capabilities = capabilities with
        {
            SupportsTopK = InferenceSupport.Unsupported,
            SupportsSeed = InferenceSupport.Supported,
            SupportsPresencePenalty = InferenceSupport.Supported,
            SupportsFrequencyPenalty = InferenceSupport.Supported,
            MaxStopSequences = 0,
            ServiceTiers = FrozenSet.ToFrozenSet(new HashSet<LlmServiceTier>()),
            // Argument streaming follows the profile alone and ignores any override. BuildPayload
            // reads the same StreamsToolCalls flag, so the advertised capability and stream_tool_calls
            // on the wire always agree.
            Tools = capabilities.Tools with
            {
                SupportsArgumentStreaming = profile.StreamsToolCalls
                    ? InferenceSupport.Supported
                    : InferenceSupport.Unsupported
            },
            // Intersection can only remove tools, never add them. For example, with {WebSearch,
            // DocumentSearch} after overrides and a profile that does not search on the backend, the
            // result is {WebSearch}. If an override removed WebSearch, the result is empty.
            HostedTools = FrozenSet.ToFrozenSet(
                capabilities.HostedTools.Intersect(
                    profile.SearchesOnBackend
                        ? DefaultCapabilities.HostedTools
                        : new[] { LlmHostedToolKind.WebSearch }))
        };
        return capabilities;
    }

    /// <summary>Discovers models from the xAI catalog and grants each its capabilities.</summary>
    public override async Task<IReadOnlyList<LlmModel>> ListModelsAsync(
        Taldenix.Inference.Connect.LLM.LlmConnection connection,
        CancellationToken cancellationToken = default)
    {
        // The consumption scope is disposed on every exit path, including exceptions from the
        // catalog read.
        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);

        // Fence checks the scope's cancellation first, then the scope's own fence. The catalog
        // read calls it between its steps, and it runs once more after the read finishes.
        void Fence()
        {
            consumption.Token.ThrowIfCancellationRequested();
            consumption.Fence();
        }

        var entries = await XaiCatalog.ReadAsync(Http, connection, Fence, consumption.Token)
            .ConfigureAwait(false);
        Fence();
        // Projection happens only after the final fence, so a cancelled listing never builds
        // models.
        var models = XaiCatalog.Project(entries);
        // Capabilities are granted against a connection that carries the new catalog. Profile
        // lookups then see the models just listed, not the catalog the caller passed in.
        var published = connection with { Catalog = models };
        LlmProviderCapabilities Grant(LlmModel model) =>
            GetCapabilities(published, model.Id);

        // The array is built eagerly inside the scope, so every GetCapabilities call runs before
        // Publish and none of them run during later enumeration.
        return consumption.Publish<IReadOnlyList<LlmModel>>(Array.AsReadOnly(models
            .Select(model => model with { Capabilities = Grant(model) })
            .ToArray()));
    }

    /// <summary>
    /// Account usage from <c>{endpoint}/billing?format=credits</c>. An absent reply body or an unrecognized balance
    /// shape throws an <c>xai_account_usage_unrecognized</c> error.
    /// </summary>
    public async Task<Taldenix.Inference.Connect.LLM.LlmAccountUsageSnapshot> GetAccountUsageAsync(
        Taldenix.Inference.Connect.LLM.LlmConnection connection, CancellationToken cancellationToken = default)
    {
        // This is refused before any HTTP is sent, whenever a capability override marks account
        // usage unsupported.
        if (GetCapabilities(connection).SupportsAccountUsage == InferenceSupport.Unsupported)
            throw new NotSupportedException("The connection disables account usage.");
        using var consumption = SdkHttpConsumption.Enter(Http, cancellationToken);
        // The caller's token is replaced with the scope's token, so every later await honours the
        // scope's cancellation as well as the caller's.
        cancellationToken = consumption.Token;
        var credential = Taldenix.Inference.Connect.LLM.LlmCredential.Parse(connection.Credential);
        using var message = new HttpRequestMessage(HttpMethod.Get, ProviderHttp.BuildUri(connection, "billing?format=credits"));
        XaiRequestHeaders.Apply(message, connection, false);
        XaiRequestHeaders.ApplyAccount(message, connection);
        // The secrets are collected after both header steps, so credential and account headers are
        // redacted from error messages along with the connection's additional headers.
        var secrets = connection.AdditionalHeaders.Values.Concat(message.Headers.SelectMany(header => header.Value)).ToArray();
        HttpResponseMessage response;
        // Send failures and cancellations are rethrown through the classifier with the same
        // secrets, so their messages are redacted too.
        try { response = await Http.SendAsync(message, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        { throw XaiErrorClassifier.HttpSendFailure(exception, credential, secrets); }
        using (response)
        {
            // An unsuccessful status throws here, before the body is read as usage.
            await XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response, credential, secrets, cancellationToken).ConfigureAwait(false);
            var json = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
            // A reply that is not the JSON account-usage object is named with the
            // xai_account_usage_unrecognized code instead of leaking a JSON parser error.
            string? unrecognized = null;
            // snapshot stays null on every parse failure path. The null check below is therefore
            // the single point where a parse failure becomes an error.
            LlmAccountUsageSnapshot? snapshot = null;
            try
            {
                // Parsing happens inside the try, so malformed JSON becomes "the reply is not
                // JSON" rather than escaping as a JsonException.
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    unrecognized = "the reply is not a JSON object";
                else
                    snapshot = XaiAccountUsageParser.Parse(document.RootElement, DateTimeOffset.UtcNow);
            }
            catch (JsonException) { unrecognized = "the reply is not JSON"; }
            catch (FormatException exception) { unrecognized = exception.Message; }
            // An empty body, a non-object root and a parser FormatException all end here with the
            // xai_account_usage_unrecognized code. The request id is read with the same redaction.
            if (snapshot is null) throw new Taldenix.Inference.Connect.LLM.LlmProviderException(
                $"Grok account usage returned an unrecognized reply: {unrecognized}.",
                Transport, response.StatusCode, "xai_account_usage_unrecognized", ProviderHttp.ReadRequestId(response, credential, secrets));
            // The snapshot is published through the scope before the response is disposed.
            return consumption.Publish(snapshot);
        }
    }

    /// <summary>A model whose catalog entry names a default reasoning effort reasons unasked.</summary>
    protected override bool ReasonsByDefault(LlmConnection connection, string modelId) =>
        XaiModelProfiles.Get(connection, modelId).DefaultReasoningLevel is { } level && level != LlmReasoningLevel.None;

    /// <summary>Grok's responses carry no account usage.</summary>
    protected override LlmAccountUsageSnapshot? ObserveAccountUsage(HttpResponseMessage response) => null;

    /// <summary>The shared usage, enriched with the xAI usage fields.</summary>
    protected override LlmUsage ReadUsage(JsonElement root) => XaiUsage.Enrich(base.ReadUsage(root), root);

    /// <summary>Classifies unsuccessful Grok responses through <see cref="XaiErrorClassifier"/>.</summary>
    protected override Task ThrowIfUnsuccessfulAsync(
        HttpResponseMessage response, LlmCredential credential, IReadOnlyList<string> secrets, CancellationToken cancellationToken)
        => XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response, credential, secrets, cancellationToken);

    /// <summary>Applies the xAI request headers and the repetition-check header.</summary>
    protected override void ApplyRequestHeaders(HttpRequestMessage message, LlmConnection connection, LlmChatRequest request)
    {
        // Streaming is signalled to the header builder unless the model's capabilities mark it
        // unsupported, so an unknown support level still counts as streaming.
        XaiRequestHeaders.Apply(message, connection,
            GetCapabilities(connection, request.ModelId).SupportsStreaming != InferenceSupport.Unsupported);
        XaiRepetitionCheck.Apply(message);
    }

    /// <summary>
    /// The shared OpenAI-compatible body, then the Grok wire deltas: the reasoning level mapped onto the model's
    /// own vocabulary, <c>stream_tool_calls</c> for models that stream tool-call argument deltas, and
    /// <c>max_turns</c> when the request bounds hosted turns.
    /// </summary>
    protected override JsonObject BuildPayload(
        LlmConnection connection,
        LlmChatRequest request,
        LlmStructuredOutputEnforcement? enforcement,
        bool stream,
        LlmResourcePreparation? resources = null)
    {
        var capabilities = GetCapabilities(connection, request.ModelId);
        // The reasoning level is mapped before the base body is built, so the base writes the
        // model's own vocabulary and never the generic level.
        request = request with { ReasoningLevel = XaiModelProfiles.MapReasoning(capabilities.ReasoningLevels, request.ReasoningLevel) };
        var payload = base.BuildPayload(connection, request, enforcement, stream, resources);
        // This uses the same profile flag as GetCapabilities, keeping the body consistent with the
        // advertised argument streaming.
        if (XaiModelProfiles.Get(connection, request.ModelId).StreamsToolCalls)
            payload["stream_tool_calls"] = true;
        // max_turns is written only when the request sets a bound. Without one, the key is absent.
        if (request.MaxHostedTurns is { } turns) payload["max_turns"] = turns;
        return payload;
    }

    /// <summary>
    /// Web search carries its domain filter; X search carries its date bounds as <c>from_date</c>/<c>to_date</c>.
    /// Other hosted tools use the shared shape.
    /// </summary>
    protected override JsonObject WriteHostedTool(LlmHostedTool tool)
    {
        switch (tool)
        {
            case LlmWebSearchTool search:
            {
                var node = new JsonObject { ["type"] = "web_search" };
                // Validation refuses a search that sets both filters, so on a validated request at
                // most one of these two branches writes "filters".
                if (search.AllowedDomains is { Count: > 0 } allowed)
                    node["filters"] = new JsonObject { ["allowed_domains"] = Strings(allowed) };
                if (search.ExcludedDomains is { Count: > 0 } excluded)
                    node["filters"] = new JsonObject { ["excluded_domains"] = Strings(excluded) };
                return node;
            }
            case LlmSocialSearchTool social:
            {
                var node = new JsonObject { ["type"] = "x_search" };
                // Dates are formatted with the invariant culture, so the year-month-day form does
                // not change with the thread culture.
                if (social.FromDate is { } fromDate)
                    node["from_date"] = fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                if (social.ToDate is { } toDate)
                    node["to_date"] = toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                return node;
            }
            default:
                // Hosted tools other than web search and X search fall back to the shared shape.
                return base.WriteHostedTool(tool);
        }
    }

    /// <summary>
    /// Grok requests no <c>include</c> entries for hosted tools.
    /// </summary>
    protected override IReadOnlyList<string> HostedIncludes(IReadOnlyList<LlmHostedTool> tools) =>
        Array.Empty<string>();

    /// <summary>
    /// Refuses reserved provider options, out-of-range temperatures, too many wire tools, unsupported hosted-tool
    /// settings, a client function named <c>web_search</c>, resources without document support, and oversized images.
    /// </summary>
    /// <inheritdoc/>
    protected override void ValidateAdditionalRequest(LlmConnection connection, LlmChatRequest request)
    {
        XaiRequestHeaders.Require(connection);
        // The connection's and the request's option keys are checked together. A reserved key in
        // either one refuses the request.
        if (ReservedOptions.Overlaps(connection.ProviderOptions.Keys.Concat(request.ProviderOptions.Keys)))
            throw new ArgumentException("Grok protocol controls use typed request and connection properties, not provider options.", nameof(request));
        // A null temperature passes. Both bounds are inclusive, so 0 and 2 are accepted and 2.1 is
        // refused.
        if (request.Temperature is < 0 or > 2)
            throw new ArgumentOutOfRangeException(nameof(request), "Grok temperature must be in [0, 2].");
        // Grok sums regular tools and hosted tools against the endpoint's 350-tool ceiling.
        if ((long)request.Tools.Count + request.HostedTools.Count > MaxWireTools)
            throw new NotSupportedException($"Grok accepts at most {MaxWireTools} wire tools.");
        // Only web search and X search have Grok-specific rules. Other hosted tools pass this loop
        // unchecked.
        foreach (var hostedTool in request.HostedTools)
            switch (hostedTool)
            {
                case LlmWebSearchTool search:
                    // Only one domain filter may be set per request; refuse the combination up front.
                    if (search.AllowedDomains is { Count: > 0 } && search.ExcludedDomains is { Count: > 0 })
                        throw new ArgumentException("Grok web search cannot combine allowed and excluded domains.", nameof(request));
                    // Each filter is checked on its own: five allowed domains pass, and six are
                    // refused. A null list counts as within the limit.
                    if (search.AllowedDomains?.Count > MaxDomains || search.ExcludedDomains?.Count > MaxDomains)
                        throw new ArgumentException($"Grok web search accepts at most {MaxDomains} domains per filter.", nameof(request));
                    // Image options are refused rather than dropped, so a request never silently
                    // loses a setting it asked for.
                    if (search.IncludeImageSearch || search.IncludeImageUnderstanding)
                        throw new ArgumentException("Grok web search accepts only allowed or excluded domains.", nameof(request));
                    if (search.Location is not null)
                        throw new NotSupportedException("Grok web search does not accept a user location.");
                    break;
                case LlmSocialSearchTool social:
                    // X search keeps only its date bounds. Any handle filter or media option makes
                    // WriteHostedTool unable to carry the request as asked, so it is refused.
                    if (social.AllowedHandles.Count > 0 || social.ExcludedHandles.Count > 0 || social.IncludeImageUnderstanding || social.IncludeVideoUnderstanding)
                        throw new ArgumentException("Grok X search accepts only a date range.", nameof(request));
                    break;
            }

        // "web_search" is the server tool's wire type name; a client function of that name
        // is ambiguous to dispatch and refused before any HTTP.
        if (request.Tools.OfType<LlmToolDefinition>().Any(tool => tool.Name == "web_search"))
            throw new ArgumentException("A Grok client function cannot be named web_search.", nameof(request));

        // Resources are refused when the model's resolved capabilities mark prompt documents
        // unsupported. Any other support level lets them through.
        if (request.Resources is not null
            && GetCapabilities(connection, request.ModelId).SupportsPromptDocuments == InferenceSupport.Unsupported)
            throw new NotSupportedException("This resource destination requires document input support.");

        foreach (var attachment in request.Messages.SelectMany(message => message.Attachments).OfType<LlmAttachment>())
        {
            // Only image attachments are size-checked here. Other binary kinds are not bounded by
            // this loop.
            if (attachment.Kind != LlmBinaryKind.Image) continue;
            var bytes = attachment.Data;
            // Only the data length is compared, so an image of exactly 20 MiB passes.
            if (bytes.Length > MaxImageBytes) throw new ArgumentException("Grok input images must not exceed 20 MiB.", nameof(request));
        }

        // The same 20 MiB ceiling applies to tool-output images carried on the wire.
        if (GetCapabilities(connection, request.ModelId).RichContentSupported.Images
            is LlmRichContentCarriage.Native)
            foreach (var part in request.Messages.SelectMany(message => message.ToolResults.OfType<LlmToolResult>())
                .SelectMany(result => result.Output.Parts))
                switch (part)
                {
                    // Both patterns share the throw below. An inline tool image and a referenced
                    // image with data over the limit are refused with the same message.
                    case LlmToolOutputBinary { Kind: LlmBinaryKind.Image } image when image.Data.Length > MaxImageBytes:
                    // Referenced media counts against the same ceiling as inline bytes;
                    // a reference without data is not checked.
                    case LlmToolOutputResource { BodyKind: LlmBinaryKind.Image, Data: { } referencedData }
                        when referencedData.Length > MaxImageBytes:
                        throw new ArgumentException("Grok tool input images must not exceed 20 MiB.", nameof(request));
                }
    }
}
