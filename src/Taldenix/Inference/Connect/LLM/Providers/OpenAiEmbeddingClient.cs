/*
 * Sends text embedding requests over HTTP to an OpenAI-style embeddings endpoint and turns the
 * JSON reply into ordered, checked float vectors. EmbedAsync snapshots the connection and request,
 * runs ValidateRequest, and builds a payload of model, input and optional dimensions. It then
 * overlays provider options from the connection first and the request second. Replies that fail
 * any parse check are rethrown as LlmProviderException, with the message, body and exception
 * passed through SecretRedactor using the credential and the sent header values.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class OpenAiEmbeddingClient(HttpClient http) : ILlmEmbeddingClient
{
    /// <summary>
    /// ValidateOptions rejects provider options with these keys. The comparison is ordinal, so
    /// "Model" is not treated as reserved.
    /// </summary>
    private static readonly string[] ReservedFields = ["model", "input", "dimensions"];
    private HttpClient httpClient = http;

    /// <summary>
    /// ValidateRequest throws NotSupportedException for any transport this rejects.
    /// </summary>
    public bool Supports(LlmTransport transport) => transport is LlmTransport.OpenAiResponses;

    public void ValidateRequest(LlmConnection connection, LlmEmbeddingRequest request)
    {
        ArgumentNullException.ThrowIfNull(connection);
        RuntimeInputAdmission.Validate(connection);
        ArgumentNullException.ThrowIfNull(request);
        if (!Supports(connection.Transport))
        {
            throw new NotSupportedException("The configured transport does not support this embedding client.");
        }
        if (string.IsNullOrWhiteSpace(request.ModelId))
        {
            throw new ArgumentException("An embedding model is required.", nameof(request));
        }
        ArgumentNullException.ThrowIfNull(request.Inputs);
        // The blank-text check looks only at TextEmbeddingInput items and runs before the type
        // check below. A list holding a blank text and a non-text input therefore gets
        // ArgumentException, not UnsupportedFeature.
        if (request.Inputs.Count == 0 || request.Inputs.OfType<TextEmbeddingInput>().Any(input => string.IsNullOrWhiteSpace(input.Text)))
        {
            throw new ArgumentException("At least one non-empty embedding input is required.", nameof(request));
        }
        if (request.Inputs.Any(input => input is not TextEmbeddingInput))
        {
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This embedding provider accepts text inputs only.");
        }
        // A null Dimensions does not match the pattern and passes, while 0 or -5 throw.
        if (request.Dimensions is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Embedding dimensions must be positive.");
        }
        ValidateOptions(connection.ProviderOptions);
        ValidateOptions(request.ProviderOptions);
    }

    public async Task<LlmEmbeddingResult> EmbedAsync(LlmConnection connection, LlmEmbeddingRequest request, CancellationToken cancellationToken = default)
    {
        // Validation and all later reads use these snapshots rather than the caller's objects.
        request = EmbeddingRequestData.Snapshot(request);
        connection = EmbeddingRequestData.Snapshot(connection);
        ValidateRequest(connection, request);
        cancellationToken.ThrowIfCancellationRequested();
        var payload = new JsonObject
        {
            ["model"] = request.ModelId,
            ["input"] = new JsonArray(request.Inputs.Cast<TextEmbeddingInput>().Select(value => JsonValue.Create(value.Text)).ToArray())
        };
        if (request.Dimensions is { } dimensions)
        {
            payload["dimensions"] = dimensions;
        }
        // Request options are applied after connection options, so a key present in both ends up
        // with the request's value. ValidateRequest has already kept options from touching model,
        // input or dimensions.
        ApplyOptions(payload, connection.ProviderOptions);
        ApplyOptions(payload, request.ProviderOptions);
        // From here on, the operation's token replaces the caller's token, and the result leaves
        // through operation.Publish.
        using var operation = SdkHttpConsumption.Enter(httpClient, cancellationToken);
        cancellationToken = operation.Token;
        using var message = new HttpRequestMessage(HttpMethod.Post, ProviderHttp.BuildUri(connection, "embeddings"))
        {
            Content = RequestJson.Content(payload)
        };
        ProviderHttp.ApplyHeaders(message, connection);
        var credential = LlmCredential.Parse(connection.Credential);
        using var response = await httpClient.SendAsync(message, cancellationToken);
        // Every header value on the sent message is collected so that redaction hides these values
        // as well as the credential.
        var protectedValues = message.Headers.SelectMany(header => header.Value).ToArray();
        await ProviderHttp.ThrowIfUnsuccessfulAsync(response, connection.Transport, credential, "Embedding request", protectedValues, OpenAiApiErrors.Reading, cancellationToken);
        var text = await SdkHttpConsumption.ReadAsStringAsync(response.Content, cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("Embedding response did not contain a data array.");
            }
            // The model name is optional. If it contains a protected value, the reply is rejected
            // instead of being published.
            var responseModel = root.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String ? model.GetString() : null;
            if (responseModel is not null && SecretRedactor.ContainsProtectedValue(responseModel, credential, protectedValues))
            {
                throw new JsonException("Embedding model metadata cannot be published safely.");
            }
            var parsed = new List<(int Index, float[] Vector)>();
            var seen = new HashSet<int>();
            foreach (var item in data.EnumerateArray())
            {
                // Each item must be an object with an Int32 index in [0, Inputs.Count) that has
                // not been seen, plus an embedding array. seen.Add returns false on a repeat, so
                // two items with index 1 fail.
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("index", out var indexValue) || indexValue.ValueKind != JsonValueKind.Number ||
                    !indexValue.TryGetInt32(out var index) || index < 0 || index >= request.Inputs.Count || !seen.Add(index) ||
                    !item.TryGetProperty("embedding", out var embedding) || embedding.ValueKind != JsonValueKind.Array)
                {
                    throw new JsonException("Embedding response contained an invalid item.");
                }
                var vector = new float[embedding.GetArrayLength()];
                var offset = 0;
                foreach (var value in embedding.EnumerateArray())
                {
                    // Non-numeric entries and entries that do not give a finite float are both
                    // rejected.
                    if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out var number) || !float.IsFinite(number))
                    {
                        throw new JsonException("Embedding vectors must contain finite numeric values.");
                    }
                    vector[offset++] = number;
                }
                // When no dimensions were requested, only empty vectors are rejected here;
                // differing lengths are caught after the loop.
                if (vector.Length == 0 || (request.Dimensions is { } expectedDimensions && vector.Length != expectedDimensions))
                {
                    throw new JsonException("Embedding vector dimensions did not match the request.");
                }
                parsed.Add((index, vector));
            }
            // Indices are unique and in range, so a count equal to Inputs.Count means each index
            // 0..n-1 appears once. Sorting restores input order: items indexed 2, 0, 1 yield
            // vectors 0, 1, 2. A single distinct length requires all vectors to match, so lengths
            // 4, 4, 3 fail.
            var vectors = parsed.OrderBy(value => value.Index).Select(value => value.Vector).ToList();
            if (vectors.Count != request.Inputs.Count || vectors.Select(value => value.Length).Distinct().Count() != 1)
            {
                throw new JsonException("Embedding response count or dimensions did not match the request.");
            }
            int? inputTokens = null;
            int? totalTokens = null;
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                // prompt_tokens is preferred and input_tokens is the fallback. Either count stays
                // null when missing or unreadable.
                inputTokens = ReadInt(usage, "prompt_tokens") ?? ReadInt(usage, "input_tokens");
                totalTokens = ReadInt(usage, "total_tokens");
            }
            // Diagnostics carry the HTTP status, the request id read with redaction, and the
            // sanitized raw body.
            return operation.Publish(new LlmEmbeddingResult
            {
                ModelId = responseModel,
                Vectors = vectors,
                Usage = new LlmEmbeddingUsage(inputTokens, totalTokens),
                Diagnostics = new LlmProviderDiagnostics((int)response.StatusCode, ProviderHttp.ReadRequestId(response, credential, protectedValues), SecretRedactor.Sanitize(text, credential, protectedValues))
            });
        }
        catch (JsonException exception)
        {
            // Any JsonException from parsing or from the checks above becomes an
            // "invalid_embedding_response" provider error. Its message, body and exception are
            // sanitized the same way.
            throw new LlmProviderException(
                $"Embedding response was invalid: {SecretRedactor.Sanitize(exception.Message, credential, protectedValues)}",
                connection.Transport, response.StatusCode, "invalid_embedding_response", ProviderHttp.ReadRequestId(response, credential, protectedValues),
                null, SecretRedactor.Sanitize(text, credential, protectedValues), SecretRedactor.Sanitize(exception), false, false);
        }
    }

    private static void ApplyOptions(JsonObject payload, IReadOnlyDictionary<string, JsonElement> options)
    {
        foreach (var (name, value) in options)
        {
            // Each value is re-parsed from its raw text into a new JsonNode. It is assigned by
            // name, replacing any earlier value for that key.
            payload[name] = JsonNode.Parse(value.GetRawText());
        }
    }

    private static void ValidateOptions(IReadOnlyDictionary<string, JsonElement> options)
    {
        // A null dictionary throws, while an empty one passes.
        ArgumentNullException.ThrowIfNull(options);
        foreach (var name in options.Keys)
        {
            if (ReservedFields.Contains(name, StringComparer.Ordinal))
            {
                throw new InvalidOperationException($"Embedding provider option '{name}' is reserved.");
            }
        }
    }

    /// <summary>
    /// Yields null instead of throwing when the property is missing, not a number, outside Int32
    /// range or negative.
    /// </summary>
    private static int? ReadInt(JsonElement value, string name)
        => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var result) && result >= 0 ? result : null;
}
