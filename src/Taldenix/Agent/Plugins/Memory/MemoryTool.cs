using System.Globalization;
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

/// <summary>The memory tool: saves a memory, or updates one at its expected revision, for the signed-in account.</summary>
internal sealed class MemoryTool(MemoryWriter writer) : IAgentToolHandler
{
    /// <inheritdoc />
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            var value = IndexedToolInput.Read<MemoryInput>(input);
            var reply = value.Operation switch
            {
                "save" when value.MemoryId is null && value.ExpectedRevision is null => await writer.SaveAsync(value.Title, value.Text, cancellationToken).ConfigureAwait(false),
                "update" when value.MemoryId is { } id && value.ExpectedRevision is { } revision => await writer.UpdateAsync(id, revision, value.Title, value.Text, cancellationToken).ConfigureAwait(false),
                _ => throw new JsonException(),
            };
            var text = reply.Error is { } error
                ? error.Message ?? error.Kind.ToString()
                : string.Create(CultureInfo.InvariantCulture, $"Memory {reply.Value!.MemoryId} saved at revision {reply.Value.Revision}; indexing: {reply.Value.Coverage}.");
            return new AgentToolResult([new ToolTextContent(text)], reply.Error is not null, JsonSerializer.SerializeToElement(reply, SearchJson.Options));
        }
        catch (JsonException) { return IndexedToolOutput.Invalid(); }
        catch (OAuthSignInRequiredException exception) { return AgentToolResult.Error(exception.Message); }
        catch (UnauthorizedAccessException exception) { return AgentToolResult.Error(exception.Message); }
        catch (IOException exception) { return AgentToolResult.Error(exception.Message); }
    }

    private sealed record MemoryInput(string Operation, string Title, string Text, Guid? MemoryId = null, long? ExpectedRevision = null);
}
