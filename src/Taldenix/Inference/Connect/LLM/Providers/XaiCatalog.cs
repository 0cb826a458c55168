/*
 * Fetches the account's model catalog over HTTP and turns its rows into models. ReadAsync runs the
 * whole request inside one SdkHttpConsumption scope and checks cancellation and both fences
 * between steps. It accepts only a JSON object whose "data" is an array of objects, and hands
 * cloned rows back through the scope's Publish. Failures from the request and from disposing the
 * response and request are gathered and rethrown together after cleanup. Project filters,
 * deduplicates and sorts the rows, and FindModel looks one up by exact id.
 */
using Taldenix.Inference.Connect.LLM.Internal;
using System.ComponentModel;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Live model catalog for the Grok OAuth backend. The catalog is fetched fresh
/// on every call — there is no cache, so a model the account can no longer use
/// simply stops appearing. Models carry their catalog row but no invented
/// capability flags.
/// </summary>
internal static class XaiCatalog
{
    /// <summary>
    /// Wraps an exception thrown while disposing the response or request, keeping it in Original so
    /// cleanup failures can be told apart from request failures.
    /// </summary>
    private sealed class CleanupEvidence : Exception
    {
        public CleanupEvidence(Exception original) : base(
            "Grok catalog owned HTTP cleanup failed.")
        {
            Original = original;
        }

        internal Exception Original { get; }
    }

    /// <summary>
    /// Sends the catalog request and reads the complete response within one consumption operation.
    /// </summary>
    internal static async Task<IReadOnlyList<JsonElement>> ReadAsync(
        HttpClient http, LlmConnection connection, Action ownerFence,
        CancellationToken cancellationToken)
    {
        using var consumption = SdkHttpConsumption.Enter(http, cancellationToken);

        // Checks the token first, then the consumption fence, then the caller's fence; it runs
        // between every step so work stops before the next send, read or publish.
        void AbortIfCancelled()
        {
            consumption.Token.ThrowIfCancellationRequested();
            consumption.Fence();
            ownerFence();
        }

        HttpRequestMessage? request = null;
        HttpResponseMessage? response = null;
        IReadOnlyList<JsonElement>? result = null;
        List<Exception> failures = [];
        try
        {
            AbortIfCancelled();
            request = new HttpRequestMessage(HttpMethod.Get,
                ProviderHttp.BuildUri(connection, "models"));
            XaiRequestHeaders.Apply(request, connection, false);
            XaiRequestHeaders.ApplyAccount(request, connection);
            AbortIfCancelled();
            try
            {
                response = await http.SendAsync(request, consumption.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Collects the connection's extra header values and the request's header values;
                // they go with the parsed credential to the classifier, and the same pair is later
                // given to SecretRedactor.
                var sentHeaderValues = connection.AdditionalHeaders.Values
                    .Concat(request.Headers.SelectMany(header => header.Value))
                    .ToArray();
                throw XaiErrorClassifier.HttpSendFailure(exception,
                    LlmCredential.Parse(connection.Credential),
                    sentHeaderValues);
            }
            AbortIfCancelled();
            var appliedHeaderValues = connection.AdditionalHeaders.Values
                .Concat(request.Headers.SelectMany(header => header.Value))
                .ToArray();
            // A non-success status throws here, before the body is read.
            await XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response,
                LlmCredential.Parse(connection.Credential),
                appliedHeaderValues,
                consumption.Token)
                .ConfigureAwait(false);
            AbortIfCancelled();
            var text = await SdkHttpConsumption.ReadAsStringAsync(response.Content, consumption.Token)
                .ConfigureAwait(false);
            AbortIfCancelled();
            try
            {
                // Rows are cloned because the document is disposed when this block ends, and the
                // clones must outlive it.
                using var document = JsonDocument.Parse(text);
                // A single non-object row rejects the whole catalog, while an empty data array is
                // accepted and yields an empty list.
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("data", out var data) &&
                    data.ValueKind == JsonValueKind.Array &&
                    data.EnumerateArray().All(row => row.ValueKind == JsonValueKind.Object))
                    result = Array.AsReadOnly(data.EnumerateArray()
                        .Select(row => row.Clone())
                        .ToArray());
            }
            catch (JsonException)
            {
            }
            // Both a JSON parse failure, which is swallowed above, and a wrongly shaped payload
            // end here; the body passes through SecretRedactor.Sanitize before it goes into the
            // exception.
            if (result is null)
            {
                const string problem =
                    "Grok model discovery returned an invalid catalog.";
                throw new LlmProviderException(problem,
                    LlmTransport.OpenAiCompatibleChat,
                    response.StatusCode,
                    null,
                    ProviderHttp.ReadRequestId(response,
                        LlmCredential.Parse(connection.Credential),
                        appliedHeaderValues),
                    null,
                    SecretRedactor.Sanitize(text,
                        LlmCredential.Parse(connection.Credential),
                        appliedHeaderValues));
            }
            AbortIfCancelled();
        }
        catch (Exception exception)
        {
            // Exceptions, including cancellation, are collected rather than propagated so the
            // finally block can still dispose both messages.
            failures.Add(exception);
        }
        finally
        {
            // The response is disposed before the request, and each disposal has its own try so
            // that one failure does not skip the other.
            if (response is not null)
            {
                try
                {
                    response.Dispose();
                }
                catch (Exception exception)
                {
                    failures.Add(CleanupFailure(exception, response));
                }
            }

            if (request is not null)
            {
                try
                {
                    request.Dispose();
                }
                catch (Exception exception)
                {
                    failures.Add(CleanupFailure(exception, request));
                }
            }
        }

        // A single failure is rethrown with its original stack trace. Several failures, such as an
        // HTTP error plus a dispose error, become one AggregateException.
        if (failures.Count == 1)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1) throw new AggregateException(failures);
        AbortIfCancelled();
        // The result is non-null here, because the null path threw, was collected, and was
        // rethrown above.
        return consumption.Publish(result!);
    }

    /// <summary>
    /// A cancellation raised during disposal stays an OperationCanceledException with the same
    /// token and wraps the evidence; any other error is wrapped directly. Both cases are then
    /// tagged with the object whose disposal failed.
    /// </summary>
    private static Exception CleanupFailure(Exception original, object refusedOwner)
    {
        var failure = new CleanupEvidence(original);
        var cancellation = original as OperationCanceledException;
        Exception cleanupFailure = cancellation is null
            ? failure
            : new OperationCanceledException(
                "Grok catalog cleanup was interrupted.", failure,
                cancellation.CancellationToken);
        return LlmResourcePreparation.AsCleanupFailure(cleanupFailure, null, refusedOwner);
    }

    internal static IReadOnlyList<LlmModel> Project(IReadOnlyList<JsonElement> rows)
    {
        var models = new List<LlmModel>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in rows)
        {
            // Rows without a non-blank string id are skipped silently instead of failing
            // discovery.
            var id = String(item, "id");
            if (string.IsNullOrWhiteSpace(id)) continue;
            if (item.TryGetProperty("hidden", out var hidden) &&
                hidden.ValueKind == JsonValueKind.True) continue;
            // Skips rows whose backend field, under either spelling, is a string other than
            // "responses"; a missing or non-string backend keeps the row.
            if (XaiFields.TryGet(item, "api_backend", "apiBackend", out var backend) &&
                backend.ValueKind == JsonValueKind.String &&
                backend.GetString() != "responses") continue;
            // The duplicate check runs after filtering, so a hidden or skipped duplicate does not
            // throw. The comparison is ordinal, so "Grok" and "grok" count as distinct.
            if (!identifiers.Add(id))
                throw new LlmProviderException(
                    "Grok model discovery returned duplicate model identifiers.",
                    LlmTransport.OpenAiCompatibleChat);
            // The display name falls back to the id, and the context window is kept only when it
            // is a positive whole number.
            models.Add(new LlmModel(id, String(item, "name") ?? id,
                String(item, "owned_by"))
            {
                CatalogEntry = item,
                MaxContextTokens = item.TryGetProperty("context_window", out var contextWindow) &&
                    contextWindow.ValueKind == JsonValueKind.Number &&
                    contextWindow.TryGetInt64(out var window) && window > 0
                    ? window
                    : null
            });
        }
        // Sorting ignores case, so "alpha" and "Beta" sort alphabetically rather than by code
        // point.
        return Array.AsReadOnly(models
            .OrderBy(model => model.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    internal static LlmModel? FindModel(IReadOnlyList<LlmModel>? models, string? id)
    {
        if (models is null || id is null) return null;
        // Uses exact ordinal equality and returns the first match; a null list or id returns null.
        return models.FirstOrDefault(model => model.Id == id);
    }

    /// <summary>
    /// Unlike the usage parser, a non-string value yields null here instead of throwing.
    /// </summary>
    private static string? String(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
