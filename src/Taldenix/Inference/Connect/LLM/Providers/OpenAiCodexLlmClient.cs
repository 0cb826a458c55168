/*
 * Adapts a Responses-style base client to the Codex backend, which is reached through a ChatGPT
 * OAuth sign-in rather than an API key. GetCapabilities first runs ValidateConnection, then
 * narrows the base capabilities using the model's catalog entry, except for fields that the
 * connection overrides. Every outbound request (chat, model listing and account usage) gets its
 * bearer token, account id and version headers from ApplyCodexHeaders. BuildPayload moves system
 * and developer text into the single instructions field. The listing and usage calls turn
 * unreadable JSON into protocol exceptions and pass the request's header values along as secrets.
 */
using System.Collections.Frozen;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// The primary constructor hands the HttpClient to the base class, which exposes it as Http for the
/// listing and usage calls below.
/// </summary>
internal sealed class OpenAiCodexLlmClient(HttpClient http) :
  ResponsesLlmClientBase(http),
  ILlmAccountUsageClient,
  Internal.ILlmCatalogCapabilities
{
  internal const string DefaultEndpoint = "https://chatgpt.com/backend-api/codex";
  /// <summary>
  /// This one value is sent in the User-Agent, in the version header and in the client_version
  /// query of model discovery, so changing it affects all three.
  /// </summary>
  private const string CodexCompatibilityVersion = "0.159.3";

  public override LlmTransport Transport => LlmTransport.OpenAiCodex;
  protected override bool SupportsResourcePreparation => true;

  protected override LlmAccountUsageSnapshot ObserveAccountUsage(HttpResponseMessage response)
    => CodexRateLimitHeaders.Parse(response.Headers, DateTimeOffset.UtcNow);

  public override Internal.ILlmContinuationCodec ContinuationCodec => CodexReplay.Codec;

  /// <summary>
  /// Sums an estimated token count for encrypted reasoning and compaction state and removes
  /// encrypted_content from those items in place, so the caller's array is mutated. Items that are
  /// not JSON objects, or that have other types, are left alone.
  /// </summary>
  protected override long CountEncryptedState(JsonArray input)
  {
    long total = 0L;
    foreach (var item in input.OfType<JsonObject>())
    {
      var type = item["type"]?.GetValue<string>();
      // An item is skipped unless its type is one of the three listed and it carries a non-null
      // encrypted_content node.
      if (type is not "reasoning" and not "compaction" and not "compaction_summary" ||
          item["encrypted_content"] is not { } encrypted)
        continue;

      // The string length times three quarters approximates the decoded size; a fixed 650 is
      // subtracted and negatives clamp to zero. For example, length 4000 gives 3000 − 650 = 2350
      // bytes, then (2350 + 3) / 4 = 588 tokens, while length 800 gives 0.
      long bytes = Math.Max(0L, encrypted.GetValue<string>().Length * 3L / 4L - 650L);
      // Adding 3 before dividing rounds up, and checked makes an overflowing running total throw
      // instead of wrapping.
      total = checked(total + (bytes + 3L) / 4L);
      // Exact OpenAI token counts are opaque and cannot be reconstructed. Decoded
      // bytes divided by four is used as a deterministic estimate.
      item.Remove("encrypted_content");
    }
    return total;
  }

  /// <summary>
  /// Only these four event types are treated as terminal; any other event yields null.
  /// </summary>
  protected override string? TerminalStatusFromEvent(JsonElement eventRoot) =>
    LlmJson.GetString(eventRoot, "type") switch
    {
      "response.completed" => "completed",
      "response.incomplete" => "incomplete",
      "response.failed" => "failed",
      "response.cancelled" => "cancelled",
      _ => null
    };

  // https://developers.openai.com/codex/cli — Codex is the official OpenAI
  // coding agent. It is deliberately distinct from the generic OpenAI API
  // provider: Codex authenticates with a ChatGPT account, not a bearer API key,
  // and exposes its own rate-limit headers.
  public override LlmProviderDefinition ProviderDefinition => CodexDefinition.Value;

  protected override LlmProviderCapabilities DefaultCapabilities { get; } =
    OpenAiCodexCapabilities.Defaults;

  /// <summary>
  /// Validation runs before anything else, so a misconfigured connection throws even on a plain
  /// capability query. Each catalog-derived field is applied only when the connection has no
  /// override for that field.
  /// </summary>
  public override LlmProviderCapabilities GetCapabilities(LlmConnection connection,
    string? modelId = null)
  {
    ValidateConnection(connection);
    var capabilities = base.GetCapabilities(connection, modelId);
    var entry = Internal.ILlmCatalogCapabilities.EntryFor(connection, modelId);
    var imageSupport = CatalogSupportsImages(entry);
    // Null when the connection overrides tool-result images or the catalog does not state its
    // modalities; otherwise the catalog's image answer feeds the Restrict calls below.
    InferenceSupport? modelRichSupport = LlmCapabilityOverrideLookup.Overrides(connection, modelId,
      overrides => overrides.SupportsToolResultImages)
      ? null
      : imageSupport is null
        ? null
        : imageSupport == true ? InferenceSupport.Supported : InferenceSupport.Unsupported;
    return capabilities with
    {
      // The generated ChatGPT Responses-SSE schema has no sampler controls.
      // Clearing these defaults lets gateways fail fast instead of dropping them.
      SupportsTopK = InferenceSupport.Unsupported,
      SupportsSeed = InferenceSupport.Unsupported,
      SupportsPresencePenalty = InferenceSupport.Unsupported,
      SupportsFrequencyPenalty = InferenceSupport.Unsupported,
      MaxStopSequences = 0,
      SupportsJsonObject = InferenceSupport.Unsupported,
      SupportsReasoningText = LlmCapabilityOverrideLookup.Overrides(connection, modelId,
        overrides => overrides.SupportsReasoningText)
        ? capabilities.SupportsReasoningText
        : CatalogSupportsReasoningText(entry) switch
        {
          true => InferenceSupport.Supported,
          false => InferenceSupport.Unsupported,
          null => capabilities.SupportsReasoningText
        },
      SupportsPromptImages = LlmCapabilityOverrideLookup.Overrides(connection, modelId,
        overrides => overrides.SupportsPromptImages)
        ? capabilities.SupportsPromptImages
        : imageSupport switch
        {
          true => InferenceSupport.Supported,
          false => InferenceSupport.Unsupported,
          null => capabilities.SupportsPromptImages
        },
      RichContentSupported = capabilities.RichContentSupported.Restrict(modelRichSupport, null),
      Agent = capabilities.Agent with
      {
        RichContentSupported = capabilities.Agent.RichContentSupported.Restrict(
          modelRichSupport, null)
      },
      ReasoningLevels = LlmCapabilityOverrideLookup.Overrides(connection, modelId,
        overrides => overrides.ReasoningLevels)
        ? capabilities.ReasoningLevels
        : CatalogLevels(entry) ?? capabilities.ReasoningLevels
    };
  }

  /// <summary>
  /// Only a JSON true or false counts; a missing, string or null value yields null, so the caller
  /// keeps the base setting.
  /// </summary>
  private static bool? CatalogSupportsReasoningText(JsonElement? entry) =>
    entry is { ValueKind: JsonValueKind.Object } item &&
    item.TryGetProperty("supports_reasoning_summary_parameter", out var value) &&
    value.ValueKind is JsonValueKind.True or JsonValueKind.False
      ? value.GetBoolean()
      : null;

  /// <summary>
  /// Any non-string element makes the answer unknown (null) rather than false. For example,
  /// ["text","image"] gives true, ["text"] gives false, ["text",1] gives null, and [] gives false.
  /// </summary>
  private static bool? CatalogSupportsImages(JsonElement? entry) =>
    entry is { ValueKind: JsonValueKind.Object } item &&
    item.TryGetProperty("input_modalities", out var value) &&
    value.ValueKind == JsonValueKind.Array &&
    value.EnumerateArray().All(modality => modality.ValueKind == JsonValueKind.String)
      ? value.EnumerateArray().Any(modality => modality.GetString() == "image")
      : null;

  /// <summary>
  /// Returns null when the property is missing or not an array, which lets the caller fall back to
  /// base levels. An array with no recognised effort yields an empty set, and that empty set
  /// replaces the base levels, because ?? only falls back on null.
  /// </summary>
  internal static IReadOnlySet<LlmReasoningLevel>? CatalogLevels(JsonElement? entry)
  {
    if (entry is not { } item ||
        !item.TryGetProperty("supported_reasoning_levels", out var value) ||
        value.ValueKind != JsonValueKind.Array)
      return null;

    // Unknown effort strings are dropped and repeats collapse, so
    // [{"effort":"low"},{"effort":"xhigh"},{"effort":"turbo"},{"effort":"low"}] yields {Low,
    // ExtraHigh}.
    var levels = new HashSet<LlmReasoningLevel>();
    foreach (var candidate in value.EnumerateArray())
      if (candidate.ValueKind == JsonValueKind.Object &&
          LlmJson.GetString(candidate, "effort") is { } wire &&
          wire switch
          {
            "none" => LlmReasoningLevel.None,
            "minimal" => LlmReasoningLevel.Minimal,
            "low" => LlmReasoningLevel.Low,
            "medium" => LlmReasoningLevel.Medium,
            "high" => LlmReasoningLevel.High,
            "xhigh" => LlmReasoningLevel.ExtraHigh,
            "max" => LlmReasoningLevel.Maximum,
            _ => (LlmReasoningLevel?)null
          } is { } level)
        levels.Add(level);
    return levels.ToFrozenSet();
  }

  /// <summary>
  /// Instructions are gathered in a fixed order: request.Instructions, then system and developer
  /// messages in their original order, then structured-output guidance.
  /// </summary>
  protected override JsonObject BuildPayload(
    LlmConnection connection,
    LlmChatRequest request,
    LlmStructuredOutputEnforcement? enforcement,
    bool stream,
    LlmResourcePreparation? resources = null)
  {
    var instructions = new List<string>();
    if (request.Instructions is not null) instructions.Add(request.Instructions);
    foreach (var message in request.Messages.Where(message =>
               message.Role is "system" or "developer"))
      instructions.Add(message.Content);

    var normalized = request with
    {
      Messages = request.Messages.Where(message =>
        message.Role is not ("system" or "developer")).ToArray()
    };
    // Structured guidance is part of `instructions`; it must not become a
    // conversation message or Codex would persist it as semantic history.
    if (request.StructuredOutput is { } structured &&
        enforcement != LlmStructuredOutputEnforcement.ProviderJsonSchema)
      instructions.Add(StructuredOutput.Guidance(structured.Schema));

    // The base builder only sees the request with system and developer messages removed.
    var payload = base.BuildPayload(connection, normalized, enforcement, stream, resources);
    // This overwrites any instructions the base set. With Instructions "A" and one system message
    // "B", the value is "A\n\nB"; with neither, it is an empty string.
    payload["instructions"] = string.Join("\n\n", instructions);
    return payload;
  }

  /// <summary>
  /// Reasoning is assumed on unless capabilities say Unsupported, so an Unknown value counts as
  /// reasoning. The call also validates the connection.
  /// </summary>
  protected override bool ReasonsByDefault(
    LlmConnection connection,
    string modelId)
    => GetCapabilities(connection, modelId).SupportsReasoning != InferenceSupport.Unsupported;

  protected override void ApplyRequestHeaders(
    HttpRequestMessage message,
    LlmConnection connection,
    LlmChatRequest request)
  {
    ApplyCodexHeaders(message, connection);
    // Clearing first replaces any Accept value that ApplyCodexHeaders or earlier setup may have
    // added, leaving only the event-stream type.
    message.Headers.Accept.Clear();
    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
    message.Headers.TryAddWithoutValidation("OpenAI-Beta",
      "responses=experimental");
    // session-id is sent only for a non-empty conversation key; null and "" send nothing.
    if (request.ConversationKey is { Length: > 0 })
      message.Headers.Add("session-id", request.ConversationKey);
  }

  public override async Task<IReadOnlyList<LlmModel>> ListModelsAsync(
    LlmConnection connection, CancellationToken cancellationToken = default)
  {
    // Returns an empty list without any network call when listing is disabled for the connection.
    if (GetCapabilities(connection).SupportsModelListing == InferenceSupport.Unsupported)
      return [];
    using var consumption = Internal.SdkHttpConsumption.Enter(Http, cancellationToken);
    // From here on, the token from the consumption scope replaces the caller's token.
    cancellationToken = consumption.Token;

    // Codex uses both client_version and its model entries;
    // https://github.com/openai/codex/blob/rust-v0.160.2/codex-rs/model-provider/src/auth.rs
    var models = new List<LlmModel>();
    using var request = new HttpRequestMessage(HttpMethod.Get,
      ProviderHttp.BuildUri(connection, "models?client_version=" + CodexCompatibilityVersion));
    ApplyCodexHeaders(request, connection);
    // https://github.com/openai/codex/blob/rust-v0.160.2/codex-rs/codex-backend-openapi-models/src/models/model_info.rs
    using var response = await Http.SendAsync(request, cancellationToken);
    var credential = LlmCredential.Parse(connection.Credential);
    // Every request header value, including the bearer token and account id, is collected so the
    // error and protocol paths receive them as secrets.
    var secrets = request.Headers.SelectMany(header => header.Value).ToArray();
    await ProviderHttp.ThrowIfUnsuccessfulAsync(response, Transport, credential,
      "Codex model discovery", secrets, ErrorReading, cancellationToken);
    var json = await Internal.SdkHttpConsumption.ReadAsStringAsync(response.Content,
      cancellationToken);
    try
    {
      using var document = JsonDocument.Parse(json);
      if (document.RootElement.ValueKind != JsonValueKind.Object ||
          !document.RootElement.TryGetProperty("models", out var list) ||
          list.ValueKind != JsonValueKind.Array)
        throw ProtocolException("Codex model discovery did not return a model catalog.",
          response, json, credential, extraSecrets: secrets);
      foreach (var entry in list.EnumerateArray())
      {
        // slug wins over id; entries with no usable id, or with visibility "hide", are skipped.
        var id = LlmJson.GetString(entry, "slug") ?? LlmJson.GetString(entry, "id");
        if (string.IsNullOrWhiteSpace(id)) continue;
        if (LlmJson.GetString(entry, "visibility") == "hide") continue;
        bool useExperimentalContext = entry.TryGetProperty(
            "supports_experimental_context", out var experimental) &&
          experimental.ValueKind == JsonValueKind.True;
        // Context window choice: with supports_experimental_context true and a numeric
        // max_context_window, that value is used; otherwise context_window if present and
        // non-null; otherwise max_context_window. For example, experimental true, max 1000000 and
        // context 272000 gives 1000000, while experimental false gives 272000.
        JsonElement context = default;
        if (!useExperimentalContext ||
            !entry.TryGetProperty("max_context_window", out context) ||
            context.ValueKind != JsonValueKind.Number)
          if (!entry.TryGetProperty("context_window", out context) ||
              context.ValueKind == JsonValueKind.Null)
            entry.TryGetProperty("max_context_window", out context);
        // The entry is cloned because the document is disposed at the end of the try. A missing,
        // non-numeric or non-positive window becomes null.
        models.Add(new LlmModel(id, LlmJson.GetString(entry, "display_name") ?? id) with
        {
          CatalogEntry = entry.Clone(),
          MaxContextTokens = context.ValueKind == JsonValueKind.Number &&
            context.TryGetInt64(out var bounded) && bounded > 0
            ? bounded
            : null
        });
      }
    }
    catch (JsonException ex)
    {
      throw ProtocolException("Codex model discovery returned invalid JSON.",
        response, json, credential, ex, secrets);
    }
    return consumption.Publish(models);
  }

  /// <summary>
  /// Throws NotSupportedException when usage is disabled. The GetCapabilities call here also
  /// validates the connection.
  /// </summary>
  public async Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(
    LlmConnection connection,
    CancellationToken cancellationToken = default)
  {
    // https://github.com/openai/codex/blob/rust-v0.160.2/codex-rs/client/src/codex_api.rs
    // https://github.com/openai/codex/blob/rust-v0.160.2/codex-rs/backend-client/src/client.rs
    if (GetCapabilities(connection).SupportsAccountUsage == InferenceSupport.Unsupported)
      throw new NotSupportedException("The connection disables account usage.");
    // The trailing slash makes "../wham/usage" resolve against the endpoint's parent: an endpoint
    // path /backend-api/codex becomes /backend-api/wham/usage.
    var root = new Uri(connection.Endpoint.TrimEnd('/') + "/");
    using var consumption = Internal.SdkHttpConsumption.Enter(Http, cancellationToken);
    cancellationToken = consumption.Token;
    using var request = new HttpRequestMessage(HttpMethod.Get,
      new Uri(root, "../wham/usage"));
    ApplyCodexHeaders(request, connection);
    using var response = await Http.SendAsync(request, cancellationToken);
    // https://github.com/openai/codex/blob/rust-v0.160.2/codex-rs/backend-client/src/types.rs
    var credential = LlmCredential.Parse(connection.Credential);
    var secrets = request.Headers.SelectMany(static header => header.Value).ToArray();
    await ProviderHttp.ThrowIfUnsuccessfulAsync(response, Transport, credential,
      "Codex account usage", secrets, ErrorReading, cancellationToken);
    var json = await Internal.SdkHttpConsumption.ReadAsStringAsync(response.Content,
      cancellationToken);
    try
    {
      using var document = JsonDocument.Parse(json);
      // A root that is not an object is routed through the same JsonException path as malformed
      // JSON.
      if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
      return consumption.Publish(CodexAccountUsageParser.Parse(document.RootElement,
        DateTimeOffset.UtcNow));
    }
    catch (JsonException ex)
    {
      throw ProtocolException("Codex account usage returned invalid JSON.", response, json,
        credential, ex, secrets);
    }
  }

  /// <summary>
  /// Rejects the reserved version and User-Agent header names in any letter case, any endpoint that
  /// is not absolute HTTPS, and credentials carrying an API key, AWS data or secret headers. A
  /// credential with no OAuth passes here and is rejected later by ApplyCodexHeaders.
  /// </summary>
  private static void ValidateConnection(LlmConnection connection)
  {
    if (connection.AdditionalHeaders.Keys.Any(name =>
          string.Equals(name, "version", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(name, "User-Agent", StringComparison.OrdinalIgnoreCase)))
      throw new InvalidOperationException(
        "Codex version and User-Agent headers are reserved for the selected protocol compatibility version.");

    if (!Uri.TryCreate(connection.Endpoint, UriKind.Absolute, out var endpoint) ||
        endpoint.Scheme != Uri.UriSchemeHttps)
      throw new InvalidOperationException(
        "Direct Codex requires an HTTPS endpoint, normally " + DefaultEndpoint +
        ". Replace the former CLI executable setting and sign in with ChatGPT OAuth.");

    var credential = LlmCredential.Parse(connection.Credential);
    if (credential?.ApiKey is not null || credential?.Aws is not null ||
        credential?.SecretHeaders.Count > 0)
      throw new NotSupportedException(
        "Codex subscription accepts ChatGPT OAuth only, not API-key credentials.");
  }

  /// <summary>
  /// Throws unless the credential has OAuth with a non-blank access token and account id.
  /// Connection headers are applied first without bearer-from-API-key, and the Authorization header
  /// set afterwards takes precedence.
  /// </summary>
  private static void ApplyCodexHeaders(HttpRequestMessage request,
    LlmConnection connection)
  {
    var oauth = LlmCredential.Parse(connection.Credential)?.OAuth;
    if (oauth is null)
      throw new InvalidOperationException(
        "Direct Codex requires ChatGPT OAuth sign-in through Taldenix.Inference.Connect.LLM.");
    var token = oauth;
    if (string.IsNullOrWhiteSpace(token.AccessToken) || string.IsNullOrWhiteSpace(token.AccountId))
      throw new InvalidOperationException(
        "Direct Codex requires an OAuth access token and account ID. Sign in again.");

    ProviderHttp.ApplyHeaders(request, connection, applyApiKeyAsBearer: false);
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
      token.AccessToken);
    request.Headers.Add("ChatGPT-Account-ID", token.AccountId);
    request.Headers.Add("originator", "taldenix-inference-connect");
    request.Headers.UserAgent.ParseAdd(
      "Taldenix.Inference.Connect.LLM/" + CodexCompatibilityVersion);
    // ValidateConnection keeps users from supplying this header or User-Agent, so these values do
    // not clash with connection headers.
    request.Headers.Add("version", CodexCompatibilityVersion);
  }
}
