/*
 * Checks, filters and copies hosted-tool definitions and hosted-tool call results for chat
 * requests. Validate checks each tool's variant-specific lists and fields, then requires the
 * route's supported kinds to contain the tool's kind. WithoutUnofferedImages drops image tools
 * when the route lacks image generation. The Snapshot overloads build copies in which lists become
 * fresh read-only arrays that reject null entries and JSON payloads are cloned, so the results
 * share no collections with the caller's objects. Name supplies the readable kind label used in
 * the unsupported-route message.
 */
using System.Collections.ObjectModel;

using System.Linq;

using System.Text.Json;

using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class HostedTools
{
    /// <summary>
    /// Takes the tool list from the request and the supported kinds from the route's capabilities.
    /// </summary>
    internal static void Validate(
        LlmChatRequest request, LlmProviderCapabilities capabilities) =>
        Validate(request.HostedTools, request.MaxHostedTurns, capabilities.HostedTools);
    internal static void Validate(
        IReadOnlyList<LlmHostedTool> tools,
        int? maxTurns,
        IReadOnlySet<LlmHostedToolKind> supported)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // Shape checks run before the support check, so a malformed tool fails with an argument
        // exception even on a route that lacks its kind.
        foreach (LlmHostedTool tool in tools)
        {
            ArgumentNullException.ThrowIfNull(tool);
            switch (tool)
            {
                case LlmWebSearchTool web:
                    Strings(web.AllowedDomains);
                    Strings(web.ExcludedDomains);
                    break;
                case LlmSocialSearchTool social:
                    Strings(social.AllowedHandles);
                    Strings(social.ExcludedHandles);
                    break;
                case LlmCodeExecutionTool:
                    break;
                // An image tool whose Action is not a defined enum value matches no case and falls
                // to default, which throws NotSupportedException.
                case LlmImageGenerationTool image when Enum.IsDefined(image.Action):
                    break;
                case LlmDocumentSearchTool document:
                    ArgumentNullException.ThrowIfNull(document.CollectionIds);
                    Strings(document.CollectionIds);
                    // A null limit is accepted; otherwise, for example, 0 throws while 1 passes.
                    if (document.MaxResults is { } limit && limit < 1)
                        throw new ArgumentOutOfRangeException(
                            nameof(tools), "Document result limits must be positive.");
                    break;
                case LlmRemoteMcpTool mcp:
                    ArgumentException.ThrowIfNullOrWhiteSpace(mcp.ServerUrl);
                    ArgumentException.ThrowIfNullOrWhiteSpace(mcp.ServerLabel);
                    Strings(mcp.AllowedTools);
                    // A null Headers dictionary is allowed; a present one with any null key or
                    // value throws.
                    if (mcp.Headers?.Any(pair => pair.Key is null || pair.Value is null)
                        == true) throw new ArgumentException(
                            "MCP headers cannot contain null values.");
                    break;
                default:
                    throw new NotSupportedException(
                        "This hosted-tool definition is not a supported contract variant.");
            }
            // The message names the kind through Name; for example, RemoteMcp yields "This route
            // does not implement remote MCP."
            if (!supported.Contains(tool.Kind))
                throw new NotSupportedException(
                    $"This route does not implement {Name(tool.Kind)}.");
        }
    }
    /// <summary>
    /// Image tools are dropped silently rather than rejected. When the kind is supported, the same
    /// list instance comes back; otherwise a new filtered list is returned.
    /// </summary>
    internal static IReadOnlyList<LlmHostedTool> WithoutUnofferedImages(
        IReadOnlyList<LlmHostedTool> tools, IReadOnlySet<LlmHostedToolKind> supported)
    {
        ArgumentNullException.ThrowIfNull(tools);
        return supported.Contains(LlmHostedToolKind.ImageGeneration) ? tools
            : [.. tools.Where(tool => tool is not LlmImageGenerationTool)];
    }
    /// <summary>
    /// Tools are not null-checked here. A null entry matches only the discard arm and throws
    /// NotSupportedException, and code and image tools are returned as the same instances.
    /// </summary>
    internal static IReadOnlyList<LlmHostedTool> Snapshot(IReadOnlyList<LlmHostedTool> tools) =>
        Array.AsReadOnly(tools.Select(tool => tool switch
        {
            LlmWebSearchTool web => web with
            {
                AllowedDomains = Copy(web.AllowedDomains),
                ExcludedDomains = Copy(web.ExcludedDomains),
                Location = web.Location is null ? null : web.Location with { }
            },
            LlmSocialSearchTool social => social with
            {
                AllowedHandles = Copy(social.AllowedHandles),
                ExcludedHandles = Copy(social.ExcludedHandles)
            },
            LlmCodeExecutionTool => tool,
            LlmImageGenerationTool => tool,
            LlmDocumentSearchTool document => document with
            {
                CollectionIds = Copy(document.CollectionIds)
            },
            LlmRemoteMcpTool mcp => mcp with
            {
                AllowedTools = Copy(mcp.AllowedTools),
                Headers = mcp.Headers is null ? null
                : new ReadOnlyDictionary<string, string>(mcp.Headers.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.Ordinal))
            },
            _ => throw new NotSupportedException(
                "This hosted-tool definition is not a supported contract variant.")
        }).ToArray());
    /// <summary>
    /// Each output variant is accepted only when it agrees with call.Kind. For example, a search
    /// output on a CodeExecution call reaches the discard arm and throws ArgumentException, while a
    /// null output passes for any defined kind.
    /// </summary>
    internal static LlmHostedToolCall Snapshot(LlmHostedToolCall call)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(call.Name);
        if (!Enum.IsDefined(call.Kind))
            throw new ArgumentOutOfRangeException(nameof(call), "The hosted kind is undefined.");
        LlmHostedToolOutput? output = call.Output switch
        {
            LlmHostedSearchOutput search
                when call.Kind is LlmHostedToolKind.WebSearch
                or LlmHostedToolKind.SocialSearch =>
                search with { Sources = Copy(search.Sources) },
            LlmHostedCodeOutput code
                when call.Kind is LlmHostedToolKind.CodeExecution =>
                code with { Logs = Copy(code.Logs), ImageUrls = Copy(code.ImageUrls) },
            LlmHostedDocumentSearchOutput document
                when call.Kind is LlmHostedToolKind.DocumentSearch =>
                document with { Results = Copy(document.Results) },
            LlmHostedMcpOutput mcp
                when call.Kind is LlmHostedToolKind.RemoteMcp =>
                mcp with
                {
                    Arguments = Clone(mcp.Arguments),
                    Output = Clone(mcp.Output),
                    Error = Clone(mcp.Error)
                },
            LlmHostedImageOutput image
                when call.Kind == LlmHostedToolKind.ImageGeneration =>
                image with { Data = image.Data.ToArray() },
            null => null,
            _ => throw new ArgumentException(
                "Hosted output is incompatible with the observed tool kind.")
        };
        // Resources belongs to the base output type, so it is copied once here for every variant;
        // the `with` copy keeps the runtime variant.
        if (output is not null)
            output = output with { Resources = Copy(output.Resources) };
        // Input is cloned as well, and the shallow `with` copy carries over the call's other
        // members.
        return call with { Input = Clone(call.Input), Output = output };
    }
    /// <summary>
    /// Values outside the listed cases fall back to the enum's ToString, so an undefined number
    /// prints as that number.
    /// </summary>
    internal static string Name(LlmHostedToolKind kind) => kind switch
    {
        LlmHostedToolKind.WebSearch => "web search",
        LlmHostedToolKind.SocialSearch => "X search",
        LlmHostedToolKind.CodeExecution => "code execution",
        LlmHostedToolKind.ImageGeneration => "image generation",
        LlmHostedToolKind.DocumentSearch => "document search",
        LlmHostedToolKind.RemoteMcp => "remote MCP",
        _ => kind.ToString()
    };
    private static JsonElement? Clone(JsonElement? value) => value?.Clone();
    /// <summary>
    /// The entries are copied before the null scan, so the check and the returned list see the same
    /// entries. A null list stays null.
    /// </summary>
    private static ReadOnlyCollection<T>? Copy<T>(IReadOnlyList<T>? values)
    {
        if (values is null)
            return null;
        T[] copy = [.. values];
        return copy.Any(value => value is null)
            ? throw new ArgumentException("Hosted lists cannot contain null entries.", nameof(values))
            : Array.AsReadOnly(copy);
    }
    /// <summary>
    /// Only the entries are checked, so a null list passes.
    /// </summary>
    private static void Strings(IReadOnlyList<string>? values)
    {
        if (values?.Any(value => value is null) == true)
            throw new ArgumentException("Hosted filters cannot contain null entries.");
    }
}
