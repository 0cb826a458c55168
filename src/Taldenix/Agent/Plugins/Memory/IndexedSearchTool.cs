/*
 * Lets an agent tool run a byte-range read or a search against an indexed source, with the domain
 * fixed per tool instance. ExecuteAsync picks the operation, then ReadAsync or SearchAsync bind
 * the JSON input to strict records through IndexedToolInput and pass a request to the injected
 * search. IndexedToolOutput turns each reply into text for the model plus the serialized reply,
 * marking it failed when the reply carries an error. Malformed input at any stage surfaces as a
 * JsonException and becomes one invalid-request result.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

/// <summary>Serves normal agent read and search operations from this plugin's Search source.</summary>
internal sealed class IndexedSearchTool(
    IIndexedSearch search,
    SearchDomain domain) : IAgentToolHandler
{
    /// <summary>
    /// Only four exception types become error results; any other exception leaves this method.
    /// </summary>
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            // A non-object input, a missing or non-string "operation", or an unknown operation all
            // throw JsonException so they reach the single invalid-request result.
            if (input.ValueKind != JsonValueKind.Object
                || !input.TryGetProperty("operation", out var operation)
                || operation.ValueKind != JsonValueKind.String)
            {
                throw new JsonException();
            }

            return operation.GetString() switch
            {
                "read" => await ReadAsync(input, cancellationToken).ConfigureAwait(false),
                "search" => await SearchAsync(input, cancellationToken).ConfigureAwait(false),
                _ => throw new JsonException(),
            };
        }
        catch (JsonException)
        {
            return IndexedToolOutput.Invalid();
        }
        catch (OAuthSignInRequiredException exception)
        {
            return AgentToolResult.Error(exception.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return AgentToolResult.Error("The signed-in Harness account changed. Run the tool again for the current account.");
        }
        catch (IOException exception)
        {
            return AgentToolResult.Error(exception.Message);
        }
    }

    private async Task<AgentToolResult> ReadAsync(JsonElement input, CancellationToken cancellationToken)
    {
        // The member set chosen by domain is stripped before strict binding, so those properties
        // are tolerated instead of failing as unmapped.
        var readInput = IndexedToolInput.Read<ReadInput>(
            input,
            domain == SearchDomain.File ? MemoryToolDefinitions.FileSearchMembers : MemoryToolDefinitions.ContextSearchMembers);
        var result = await search.ReadAsync(new IndexedReadRequest(
            readInput.ContentReference,
            readInput.ByteOffset,
            readInput.MaxBytes,
            domain), cancellationToken).ConfigureAwait(false);
        return IndexedToolOutput.Read(result);
    }

    private async Task<AgentToolResult> SearchAsync(JsonElement input, CancellationToken cancellationToken)
    {
        // In the Memory domain a "git" property is rejected before the ReadMembers set is stripped
        // and the rest is bound.
        if (domain == SearchDomain.Memory && input.TryGetProperty("git", out _))
        {
            throw new JsonException();
        }
        var value = IndexedToolInput.Read<SearchInput>(input, MemoryToolDefinitions.ReadMembers);
        // Mode names are matched case-sensitively, and "name" is accepted only for File, so
        // {"mode":"name"} in the Memory domain yields the invalid result.
        var mode = value.Mode switch
        {
            "hybrid" => SearchMode.Hybrid,
            "semantic" => SearchMode.Semantic,
            "exactText" => SearchMode.ExactText,
            "name" when domain == SearchDomain.File => SearchMode.Name,
            _ => throw new JsonException(),
        };
        var result = await search.SearchAsync(new SearchRequest(
            value.Query,
            domain,
            mode,
            value.SourceIds ?? [],
            value.Git ?? new GitSelection(GitSelectionKind.AllRetained, []),
            value.ResultLimit,
            value.CaseSensitive), cancellationToken).ConfigureAwait(false);
        return IndexedToolOutput.Search(result);
    }

    /// <summary>
    /// Parameters with defaults may be omitted: {"operation":"search","query":"x"} binds Mode
    /// "hybrid", CaseSensitive false and ResultLimit 20.
    /// </summary>
    private sealed record SearchInput(
        string Operation,
        string Query,
        string Mode = "hybrid",
        IReadOnlyList<Guid>? SourceIds = null,
        GitSelection? Git = null,
        bool CaseSensitive = false,
        int ResultLimit = 20);

    /// <summary>
    /// With both omitted, a read starts at offset 0 and asks for at most 32 * 1024 = 32768 bytes.
    /// </summary>
    private sealed record ReadInput(
        string Operation,
        IndexedContentReference ContentReference,
        long ByteOffset = 0,
        int MaxBytes = 32 * 1024);
}

/// <summary>Applies the same exact schema validation as generated agent tools.</summary>
internal static class IndexedToolInput
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Copies the shared SearchJson settings and tightens them: unknown members fail, names
        // must match case exactly, and a repeated property fails.
        var options = new JsonSerializerOptions(SearchJson.Options)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            PropertyNameCaseInsensitive = false,
            AllowDuplicateProperties = false,
        };
        // Frozen because one static instance is shared by every call.
        options.MakeReadOnly();
        return options;
    }

    internal static T Read<T>(JsonElement input,
        IReadOnlySet<string>? ignored = null)
    {
        // A null-valued property fails the whole input, even one that would be stripped below, so
        // optional fields must be left out rather than set to null.
        if (input.ValueKind != JsonValueKind.Object
            || input.EnumerateObject().Any(property =>
                property.Value.ValueKind == JsonValueKind.Null))
        {
            throw new JsonException();
        }
        if (ignored is { Count: > 0 })
        {
            // The object is rewritten without the ignored members, because the strict options
            // would reject them as unmapped.
            var output = new System.Buffers.ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(output))
            {
                writer.WriteStartObject();
                foreach (var member in input.EnumerateObject().Where(member =>
                    !ignored.Contains(member.Name)))
                {
                    member.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            // The using block has ended, so the writer has flushed into the buffer before
            // WrittenSpan is read.
            return JsonSerializer.Deserialize<T>(output.WrittenSpan, Options)
                ?? throw new JsonException();
        }
        return JsonSerializer.Deserialize<T>(input, Options)
            ?? throw new JsonException();
    }
}

/// <summary>Builds model-readable text and structured agent tool output.</summary>
internal static class IndexedToolOutput
{
    internal static AgentToolResult Search(SearchReply<SearchResult> reply)
    {
        // On error the text is only the error message and the result is marked failed, while the
        // error reply is still attached as structured data.
        if (reply.Error is not null)
        {
            return Output(reply, reply.Error.Message, failed: true);
        }
        var result = reply.Value!;
        var text = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture,
                $"{result.Hits.Count} indexed matches; more: {result.HasMore}.");
        foreach (var coverage in result.Coverage)
        {
            text.AppendLine(CultureInfo.InvariantCulture,
                $"Source {coverage.SourceId}: {coverage.State}. {coverage.Reason}");
        }
        foreach (var hit in result.Hits)
        {
            text.AppendLine(CultureInfo.InvariantCulture,
                $"{hit.Kind} / {hit.Match}: {hit.Title}");
            text.AppendLine(JsonSerializer.Serialize(new { hit.Location, hit.Git, hit.Conversation, hit.Memory, hit.Evidence }, SearchJson.Options));
            // Falls back to the description when the hit has no excerpt.
            text.AppendLine(hit.Excerpt ?? hit.Description);
            text.AppendLine("Reference: " + JsonSerializer.Serialize(hit.Reference, SearchJson.Options));
        }
        return Output(reply, text.ToString());
    }

    internal static AgentToolResult Read(SearchReply<IndexedReadResult> reply)
    {
        if (reply.Error is not null)
        {
            return Output(reply, reply.Error.Message, failed: true);
        }
        var value = reply.Value!;
        // The header shows Offset to Offset + BytesReturned, e.g. Offset 100 with 50 bytes of a
        // 1000-byte item prints "Indexed bytes 100–150 of 1000", and "none" when NextOffset is
        // null; any state other than Text or NoText reads as unavailable.
        var text = value.State switch
        {
            IndexedReadState.Text => FormattableString.Invariant(
                $"Indexed bytes {value.Offset}–{value.Offset + value.BytesReturned} of {value.TotalBytes}; next offset: {value.NextOffset?.ToString(CultureInfo.InvariantCulture) ?? "none"}.\n{value.Text}"),
            IndexedReadState.NoText => "NoText: this indexed representation has no retained text.",
            _ => "Unavailable: this indexed reference is no longer retained.",
        };
        return Output(reply, text);
    }

    internal static AgentToolResult Invalid() => Output(new SearchReply<SearchResult>(null,
        new SearchError(SearchErrorKind.InvalidRequest, "The search or read request is invalid: request.", "request")),
        "The search or read request is invalid: request.", failed: true);

    /// <summary>
    /// Every result carries one text block plus the whole value serialized with SearchJson options.
    /// </summary>
    private static AgentToolResult Output<T>(T value, string text, bool failed = false)
    {
        return new AgentToolResult(
        [
            new ToolTextContent(text)
        ], failed, JsonSerializer.SerializeToElement(value, SearchJson.Options));
    }
}
