/*
 * Supplies the shared behaviour of HTTP provider clients: capability lookup per connection and
 * model, model discovery over a provider's models endpoint, and the request checks run before a
 * chat is streamed. Capability lookups and request validation first confirm that the connection's
 * transport matches the client. Errors built from responses have the credential and the sent
 * header values redacted.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal abstract class LlmClientBase : ILlmClient, ILlmResourcePreparationClient
{
    public abstract LlmTransport Transport { get; }
    public abstract LlmProviderDefinition ProviderDefinition { get; }
    protected abstract LlmProviderCapabilities DefaultCapabilities { get; }
    public abstract IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmConnection connection, LlmChatRequest request, CancellationToken cancellationToken = default);

    protected LlmClientBase(HttpClient http)
    {
        Http = http;
    }

    protected HttpClient Http { get; }
    /// <summary>
    /// Defaults to the provider's own usage-delta support and is passed to the capability override
    /// lookup with the defaults.
    /// </summary>
    protected virtual bool OffersUsageDeltas =>
        DefaultCapabilities.SupportsUsageDeltas == InferenceSupport.Supported;
    protected virtual ProviderErrorReading ErrorReading => ProviderErrorReading.None;

    /// <summary>
    /// Validates the connection and its transport, then resolves capabilities through the override
    /// lookup, so the result can differ per connection and per model.
    /// </summary>
    public virtual LlmProviderCapabilities GetCapabilities(
        LlmConnection connection, string? modelId = null)
    {
        EnsureTransport(connection);
        return LlmCapabilityOverrideLookup.Apply(
            DefaultCapabilities,
            connection,
            modelId,
            OffersUsageDeltas);
    }

    public virtual async Task<IReadOnlyList<LlmModel>> ListModelsAsync(
        LlmConnection connection, CancellationToken cancellationToken = default)
    {
        // A provider whose listing is marked Unsupported returns an empty list without making any
        // HTTP call.
        if (GetCapabilities(connection).SupportsModelListing == InferenceSupport.Unsupported)
            return [];
        var credential = LlmCredential.Parse(connection.Credential);
        // The consumption scope's token replaces the caller's for every send and read below, and
        // the result leaves through Publish.
        using var operation = SdkHttpConsumption.Enter(Http, cancellationToken);
        cancellationToken = operation.Token;
        IReadOnlyList<LlmModel> models;
        using (var request = new HttpRequestMessage(
                   HttpMethod.Get, ProviderHttp.BuildUri(connection, "models")))
        {
            ProviderHttp.ApplyHeaders(request, connection, true);
            using var response = await Http.SendAsync(request, cancellationToken);
            // Every header value sent on the request is collected, so error messages and bodies
            // can be scrubbed of them.
            var secrets = request.Headers.SelectMany(static header => header.Value).ToArray();
            await ProviderHttp.ThrowIfUnsuccessfulAsync(
                response,
                Transport,
                credential,
                "Model discovery",
                secrets,
                ErrorReading,
                cancellationToken);
            var body = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken);
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // Accepts either a "data" or a "models" array, checking "data" first; any other
                // shape yields no models rather than an error.
                var data = root.TryGetProperty("data", out var listed) &&
                           listed.ValueKind == JsonValueKind.Array
                    ? listed
                    : root.TryGetProperty("models", out var named) &&
                      named.ValueKind == JsonValueKind.Array
                        ? named
                        : default;
                if (data.ValueKind != JsonValueKind.Array)
                {
                    models = [];
                }
                else
                {
                    var found = new List<LlmModel>();
                    foreach (var item in data.EnumerateArray())
                    {
                        var id = LlmJson.GetString(item, "id");
                        // Entries without a non-blank id are skipped.
                        if (string.IsNullOrWhiteSpace(id))
                            continue;
                        // The display name falls back from name to display_name, then to the id
                        // itself.
                        var name = LlmJson.GetString(item, "name") ??
                                   LlmJson.GetString(item, "display_name") ??
                                   id;
                        // Context size takes the first positive value of context_length, then
                        // top_provider.context_length, then max_model_len; the output limit comes
                        // only from top_provider.
                        found.Add(new LlmModel(id, name, LlmJson.GetString(item, "owned_by"), null)
                        {
                            MaxContextTokens =
                                PositiveLong(item, "context_length") ??
                                PositiveLong(LlmJson.GetObject(item, "top_provider"), "context_length") ??
                                PositiveLong(item, "max_model_len"),
                            MaxOutputTokens =
                                PositiveLong(LlmJson.GetObject(item, "top_provider"), "max_completion_tokens")
                        });
                    }
                    // Sorted case-insensitively by display name, so "alpha" lists before "Beta".
                    models = [.. found.OrderBy(static model => model.DisplayName, StringComparer.OrdinalIgnoreCase)];
                }
            }
            catch (JsonException exception)
            {
                // Only JSON parse failures become a protocol exception, and the raw body is passed
                // so it can be redacted into it.
                throw ProtocolException(
                    "Model discovery returned invalid JSON.",
                    response,
                    body,
                    credential,
                    exception,
                    secrets);
            }
        }
        return operation.Publish(models);
    }

    /// <summary>
    /// A null or non-object parent, a missing or non-numeric field, a value outside Int64, or a
    /// zero or negative number all give null, so 0 or -1 reads as unknown.
    /// </summary>
    private static long? PositiveLong(JsonElement? value, string field) =>
        value is { ValueKind: JsonValueKind.Object } resolved &&
        resolved.TryGetProperty(field, out var property) &&
        property.ValueKind == JsonValueKind.Number &&
        property.TryGetInt64(out var number) &&
        number > 0 ? number : null;

    /// <summary>
    /// Checks the transport first, then the shared operation rules, then any provider-specific
    /// rules, in that order.
    /// </summary>
    protected void ValidateRequest(
        LlmConnection connection,
        LlmChatRequest request,
        LlmProviderCapabilities capabilities)
    {
        EnsureTransport(connection);
        ValidateOperations(request, capabilities);
        ValidateAdditionalRequest(connection, request);
    }

    internal static void ValidateOperations(
        LlmChatRequest request,
        LlmProviderCapabilities capabilities)
    {
        // Explicit caches, hosted tools and shell tools are checked before the model id, so their
        // errors win when several apply.
        ExplicitCaches.Validate(
            request,
            capabilities.SupportsExplicitCache != InferenceSupport.Unsupported);
        HostedTools.Validate(request, capabilities);
        ClientTools.Validate(request, capabilities.SupportsShellTools != InferenceSupport.Unsupported);
        if (string.IsNullOrWhiteSpace(request.ModelId))
            throw new ArgumentException("A model id is required.", nameof(request));
        ValidateToolUse(request, capabilities);
    }

    protected virtual bool SupportsResourcePreparation => false;

    public bool CanPrepareResources => SupportsResourcePreparation;

    /// <summary>
    /// Hook for subclasses; the base adds no checks.
    /// </summary>
    protected virtual void ValidateAdditionalRequest(
        LlmConnection connection,
        LlmChatRequest request)
    {
        _ = connection;
        _ = request;
    }

    internal static void ValidateToolUse(
        LlmChatRequest request,
        LlmProviderCapabilities capabilities)
    {
        // Tool calls or results in history count as tool use only when the provider takes
        // structured tool history, while a request with only a tool choice or a parallel-call
        // setting also counts.
        var historied =
            request.Messages.Any(static message =>
                message.ToolCalls.Count > 0 || message.ToolResults.Count > 0);
        var usesTools = request.Tools.Count > 0 ||
                        request.ToolChoice != null ||
                        request.AllowParallelToolCalls != null ||
                        historied && capabilities.ToolHistory == LlmToolHistory.Structured;
        // Only Unsupported rejects, so an unknown support level lets tools through.
        if (usesTools &&
            capabilities.SupportsToolUse == InferenceSupport.Unsupported)
        {
            throw new NotSupportedException(
                "The selected connection does not support host-executed tools.");
        }
    }

    /// <summary>
    /// Both the connection-wide and the model-specific rich-content flags go to the projector.
    /// </summary>
    internal ProjectedToolOutput ProjectToolOutput(
        LlmConnection connection,
        string modelId,
        LlmToolOutput output) =>
        ToolOutputProjector.Project(
            output,
            GetCapabilities(connection).RichContentSupported,
            GetCapabilities(connection, modelId).RichContentSupported);

    /// <summary>
    /// The status code and request id come from the response, and the body and inner exception are
    /// sanitized against the credential and extra secrets before being attached.
    /// </summary>
    protected LlmProviderException ProtocolException(
        string message, HttpResponseMessage response, string? rawBody, LlmCredential? credential,
        JsonException? innerException = null, IEnumerable<string>? extraSecrets = null) =>
         new(message, Transport, response.StatusCode,
            requestId: ProviderHttp.ReadRequestId(response, credential, extraSecrets),
            sanitizedResponseBody: SecretRedactor.Sanitize(rawBody, credential, extraSecrets ?? []),
            innerException: innerException == null
                ? null : SecretRedactor.Sanitize(innerException));

    protected void EnsureTransport(LlmConnection connection)
    {
        RuntimeInputAdmission.Validate(connection);
        // Input admission runs before the transport comparison, so a malformed connection fails
        // there first.
        if (connection.Transport != Transport)
        {
            throw new ArgumentException(
                $"A {connection.Transport} connection cannot be used with the {Transport} client.",
                nameof(connection));
        }
    }
}
