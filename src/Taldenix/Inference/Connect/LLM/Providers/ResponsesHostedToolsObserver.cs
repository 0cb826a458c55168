/*
 * Turns Responses-style JSON events into hosted tool call and citation stream events, keeping
 * state on the instance across calls. Observe handles each streamed output_item.added or
 * output_item.done event. An added item produces a start event once per call id. A done item
 * produces a completion event and records its id in _completed. CompleteAsync then walks the final
 * response's output and top-level citations, emitting only what streaming did not already produce,
 * and Decorate copies every collected citation onto the chat result. Subclasses can change
 * identification, call keys and item parsing through Identify, CallIdentity and TryReadItem.
 */
using System.Linq;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using static Taldenix.Inference.Connect.LLM.Internal.LlmJson;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// malformed builds each exception thrown for JSON that breaks the expected shape. The sets below
/// accumulate across every call on the instance.
/// </summary>
internal class ResponsesHostedToolsObserver(Func<Exception> malformed) : ResponsesHostedToolObserver
{
    private const string ImageName = "image_generation";
    /// <summary>
    /// Call ids that already produced a started event, so a repeated added event for the same id
    /// yields nothing.
    /// </summary>
    private readonly HashSet<string> _started = new(StringComparer.Ordinal);
    /// <summary>
    /// Call ids completed during streaming; CompleteAsync skips output items whose id is already
    /// here.
    /// </summary>
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Citation dedup keys: message annotations use identity:part:annotation, and top-level URLs
    /// use "top:" plus the URL.
    /// </summary>
    private readonly HashSet<string> _citationKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Citations in emission order; Decorate returns them.
    /// </summary>
    private readonly List<LlmCitation> _citations = [];
    /// <summary>
    /// Set by any output_item.done; after that, id-less tool items in the final output are treated
    /// as already reported.
    /// </summary>
    private bool _streamedItems;

    internal override IEnumerable<LlmStreamEvent> Observe(JsonElement root)
    {
        var type = GetString(root, "type");
        if (type is not ("response.output_item.added" or "response.output_item.done")) yield break;
        if (!root.TryGetProperty("item", out var item)) yield break;
        if (item.ValueKind is not JsonValueKind.Object) yield break;
        // Citations come only from finished items, and output_index serves as the message identity
        // when the item has no id.
        if (type == "response.output_item.done")
        {
            _streamedItems = true;
            foreach (var citation in ObserveCitations(item, GetInt(root, "output_index")))
                yield return citation;
        }
        // Items that are not hosted tools, messages included, stop here.
        if (Identify(item) is not (var tool, var name)) yield break;
        var id = CallIdentity(item, tool);
        if (type == "response.output_item.added")
        {
            // An image generation call must carry an id at start, since CompleteImage also rejects
            // a blank id.
            if (tool == LlmHostedToolKind.ImageGeneration && string.IsNullOrWhiteSpace(id)) throw malformed();
            if (!string.IsNullOrWhiteSpace(id) && _started.Add(id))
                yield return new LlmHostedToolCallStartedEvent(id, tool, name);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(id)) _completed.Add(id);
            // The completion is yielded even with a blank id; only a non-blank id enters
            // _completed.
            yield return Complete(item, id, (tool, name));
        }
    }

    internal override Task<IReadOnlyList<LlmStreamEvent>> CompleteAsync(
        JsonElement root,
        CancellationToken token)
    {
        // Accepts either an envelope whose response property is an object or the response object
        // itself.
        var response = root.TryGetProperty("response", out var value)
            && value.ValueKind is JsonValueKind.Object ? value : root;
        var events = new List<LlmStreamEvent>();
        if (response.TryGetProperty("output", out var output)
            && output.ValueKind is not JsonValueKind.Null)
        {
            if (output.ValueKind is not JsonValueKind.Array) throw malformed();
            // The array position plays the role of output_index, so an id-less message keyed
            // index:2 while streaming yields the same keys here and is not cited twice.
            var outputIndex = 0;
            foreach (var item in output.EnumerateArray())
            {
                if (item.ValueKind is not JsonValueKind.Object) throw malformed();
                events.AddRange(ObserveCitations(item, outputIndex++));
                if (Identify(item) is not (var tool, var name)) continue;
                var id = CallIdentity(item, tool);
                // With an id, emit only if streaming has not completed it; without one, emit only
                // if no done event was observed, such as when Observe never ran.
                if (string.IsNullOrWhiteSpace(id) ?
                    !_streamedItems : _completed.Add(id))
                    events.Add(Complete(item, id, (tool, name)));
            }
        }
        if (response.TryGetProperty("citations", out var citations)
            && citations.ValueKind is not JsonValueKind.Null)
        {
            if (citations.ValueKind is not JsonValueKind.Array) throw malformed();
            foreach (var entry in citations.EnumerateArray())
            {
                if (entry.ValueKind is not JsonValueKind.String) throw malformed();
                var url = entry.GetString()!;
                // Skips a URL already held by any collected citation, annotation-derived included,
                // or already added as a top-level entry.
                if (_citations.Any(observed => observed.Url == url) ||
                    !_citationKeys.Add("top:" + url)) continue;
                var citation = new LlmCitation(url);
                _citations.Add(citation);
                events.Add(new LlmCitationEvent(citation));
            }
        }
        return Task.FromResult<IReadOnlyList<LlmStreamEvent>>(events);
    }

    /// <summary>
    /// Spreading into a new collection keeps later observation from changing the returned result.
    /// </summary>
    internal override LlmChatResult Decorate(LlmChatResult result) =>
        result with { Citations = [.. _citations] };

    /// <summary>
    /// Returning true supplies input and output and bypasses the built-in parsing in Complete; the
    /// default always declines.
    /// </summary>
    protected virtual bool TryReadItem(JsonElement item, LlmHostedToolKind kind,
        out JsonElement? input, out LlmHostedToolOutput? output)
    {
        input = null;
        output = null;
        return false;
    }

    protected Exception Malformed() => malformed();

    private LlmHostedToolCallCompletedEvent Complete(
        JsonElement item,
        string id,
        (LlmHostedToolKind Kind, string Name) tool)
    {
        var status = GetString(item, "status");
        if (TryReadItem(item, tool.Kind, out var input, out var output))
            return new LlmHostedToolCallCompletedEvent(new LlmHostedToolCall(
                id, tool.Kind, tool.Name, status, input, output));
        switch (tool.Kind)
        {
            case LlmHostedToolKind.ImageGeneration:
                return CompleteImage(item, id, status);
            case LlmHostedToolKind.WebSearch:
                input = OptionalValue(item, "action");
                // A present action must be an object; without one, the search output has null
                // sources.
                if (input is { ValueKind: not JsonValueKind.Object }) throw malformed();
                output = new LlmHostedSearchOutput(input is { } action ? ReadSources(action) : null);
                break;
            case LlmHostedToolKind.DocumentSearch:
                // If present, queries must be an array of strings.
                input = OptionalArray(item, "queries", strings: true);
                output = new LlmHostedDocumentSearchOutput(ReadDocuments(item));
                break;
            case LlmHostedToolKind.CodeExecution:
                output = ReadCode(item);
                break;
            case LlmHostedToolKind.RemoteMcp:
                // The MCP output repeats the arguments alongside output and error.
                input = OptionalValue(item, "arguments");
                output = new LlmHostedMcpOutput(
                    input,
                    OptionalValue(item, "output"),
                    OptionalValue(item, "error"));
                break;
        }
        return new LlmHostedToolCallCompletedEvent(new LlmHostedToolCall(
            id, tool.Kind, tool.Name, status, input, output));
    }

    private LlmHostedToolCallCompletedEvent CompleteImage(JsonElement item, string id, string? status)
    {
        if (string.IsNullOrWhiteSpace(id)) throw malformed();
        // A missing or empty result is malformed, as is text that is not valid Base64.
        if (GetString(item, "result") is not { Length: > 0 } result) throw malformed();
        byte[] bytes;
        try { bytes = Convert.FromBase64String(result); } catch (FormatException) { throw malformed(); }
        // A missing format gives image/png, and "webp" gives image/webp.
        var format = GetString(item, "output_format") is { Length: > 0 } value ? value : "png";
        return new LlmHostedToolCallCompletedEvent(new LlmHostedToolCall(
            id,
            LlmHostedToolKind.ImageGeneration,
            ImageName,
            status,
            null,
            new LlmHostedImageOutput(bytes, "image/" + format)));
    }

    /// <summary>
    /// An mcp_call takes its name from the item and is malformed without one; unknown types return
    /// null.
    /// </summary>
    protected virtual (LlmHostedToolKind Kind, string Name)? Identify(JsonElement item) =>
        GetString(item, "type") switch
        {
            "image_generation_call" => (LlmHostedToolKind.ImageGeneration, ImageName),
            "web_search_call" => (LlmHostedToolKind.WebSearch, "web_search"),
            "file_search_call" => (LlmHostedToolKind.DocumentSearch, "file_search"),
            "code_interpreter_call" => (LlmHostedToolKind.CodeExecution, "code_interpreter"),
            "mcp_call" => (LlmHostedToolKind.RemoteMcp, RequiredString(item, "name")),
            _ => null,
        };

    protected virtual string CallIdentity(JsonElement item, LlmHostedToolKind kind) =>
        OptionalString(item, "id");

    /// <summary>
    /// Yields url_citation annotations from output_text parts of message items, each at most once
    /// per key.
    /// </summary>
    private IEnumerable<LlmStreamEvent> ObserveCitations(JsonElement item, int? index)
    {
        if (GetString(item, "type") is not "message" ||
            !item.TryGetProperty("content", out var content)) yield break;
        if (content.ValueKind is not JsonValueKind.Array) yield break;
        var id = OptionalString(item, "id");
        // With neither an id nor an index there is no stable key, so nothing is emitted.
        if (id is null && index is null) yield break;
        // For example, annotation 2 of part 0 in message "msg_1" keys as id:msg_1:0:2, and in an
        // id-less message at index 3 as index:3:0:2.
        var identity = id is null ? $"index:{index}" : $"id:{id}";
        var partIndex = 0;
        foreach (var part in content.EnumerateArray())
        {
            // Counters advance for skipped parts and annotations too, so keys stay tied to
            // positions.
            var currentPart = partIndex++;
            if (GetString(part, "type") is not "output_text" ||
                !part.TryGetProperty("annotations", out var annotations) ||
                annotations.ValueKind is JsonValueKind.Null) continue;
            if (annotations.ValueKind is not JsonValueKind.Array) throw malformed();
            var annotationIndex = 0;
            foreach (var annotation in annotations.EnumerateArray())
            {
                var currentAnnotation = annotationIndex++;
                if (GetString(annotation, "type") is not "url_citation") continue;
                var key = $"{identity}:{currentPart}:{currentAnnotation}";
                if (!_citationKeys.Add(key)) continue;
                var citation = new LlmCitation(
                    RequiredString(annotation, "url"),
                    OptionalString(annotation, "title"));
                _citations.Add(citation);
                yield return new LlmCitationEvent(citation);
            }
        }
    }

    /// <summary>
    /// Each source must be an object, which OptionalString enforces; url and title may be null.
    /// </summary>
    private LlmHostedSearchSource[]? ReadSources(JsonElement action) =>
        OptionalArray(action, "sources", strings: false) is not { } sources ? null :
        [.. sources.EnumerateArray().Select(source => new LlmHostedSearchSource(
            OptionalString(source, "url"),
            OptionalString(source, "title")))];

    private List<LlmHostedDocumentMatch>? ReadDocuments(JsonElement item)
    {
        if (OptionalArray(item, "results", strings: false) is not { } values) return null;
        List<LlmHostedDocumentMatch> documents = [];
        foreach (var value in values.EnumerateArray())
        {
            double? score = null;
            if (value.TryGetProperty("score", out var raw) &&
                raw.ValueKind is not JsonValueKind.Null)
            {
                // A present score must be a finite number; an absent or null score stays null.
                if (raw.ValueKind is not JsonValueKind.Number ||
                    !raw.TryGetDouble(out var number) || !double.IsFinite(number)) throw malformed();
                score = number;
            }
            documents.Add(new LlmHostedDocumentMatch(
                RequiredString(value, "file_id"),
                OptionalString(value, "filename"),
                score,
                OptionalString(value, "text")));
        }
        return documents;
    }

    private LlmHostedCodeOutput ReadCode(JsonElement item)
    {
        // Both lists stay null when outputs is absent and become empty lists for an empty array,
        // keeping the two cases distinct.
        List<string>? logs = null, images = null;
        if (OptionalArray(item, "outputs", strings: false) is { } outputs)
        {
            logs = [];
            images = [];
            foreach (var value in outputs.EnumerateArray())
                switch (GetString(value, "type"))
                {
                    case "logs": logs.Add(RequiredString(value, "logs")); break;
                    case "image": images.Add(RequiredString(value, "url")); break;
                    // Any output type other than logs or image is malformed.
                    default: throw malformed();
                }
        }
        return new LlmHostedCodeOutput(OptionalString(item, "code"), logs, images);
    }

    protected static JsonElement? OptionalValue(JsonElement item, string name) =>
        !item.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null ? null : value.Clone();

    private JsonElement? OptionalArray(JsonElement item, string name, bool strings = false)
    {
        var value = OptionalValue(item, name);
        // With strings set, every entry must also be a string.
        if (value is { } array && (array.ValueKind is not JsonValueKind.Array ||
            (strings && array.EnumerateArray().Any(entry => entry.ValueKind is not JsonValueKind.String))))
            throw malformed();
        return value;
    }

    protected string RequiredString(JsonElement item, string name) =>
        OptionalString(item, name) ?? throw malformed();

    protected string? OptionalString(JsonElement item, string name)
    {
        // The container itself must be an object, so a non-object array entry throws, as does a
        // present non-string value.
        if (item.ValueKind is not JsonValueKind.Object) throw malformed();
        if (!item.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null)
            return null;
        if (value.ValueKind is not JsonValueKind.String) throw malformed();
        return value.GetString();
    }
}
