using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Controls how the model may use or prefers to use client-hosted tools.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
[Description("Controls how the model may use or prefers to use client-hosted tools.")]
public enum LlmToolChoiceMode
{
    
    /// <summary>
    /// The model decides whether to emit a client-tool call.
    /// </summary>
    [Description("The model decides whether to emit a client-tool call.")]
    Auto,

    
    /// <summary>
    /// The model is required to emit a client-tool call to at least one available
    /// tool. Implementations unable to enforce this reject the request before
    /// sending it.
    /// </summary>
    [Description("The model is required to emit a client-tool call to at least one available tool. Implementations unable to enforce this reject the request before sending it.")]
    Required,

    
    /// <summary>
    /// The model is forbidden to emit client-tool calls.
    /// </summary>
    [Description("The model is forbidden to emit client-tool calls.")]
    None,

    
    /// <summary>
    /// The model is required to call the tool identified by Name.
    /// Implementations unable to enforce a specific tool reject the request
    /// before sending it.
    /// </summary>
    [Description("The model is required to call the tool identified by Name. Implementations unable to enforce a specific tool reject the request before sending it.")]
    Specific,
}

/// <summary>
/// A tool offered to the model for this request. IXROVO supplies the catalog
/// already produced by inference middleware; the implementation translates
/// names, descriptions, and JSON Schemas into the model or provider format.
///
/// A request without the matching <see cref="LlmToolChoice"/> cannot require
/// use of the offered tools.
/// </summary>
public sealed record LlmToolDefinition : LlmClientToolDefinition
{
    
    /// <summary>
    /// Catalog-owned tool identifier.
    /// </summary>
    public required string Name
    {
        // Must match the Name given in an LlmToolChoice with Specific mode for that choice to be
        // satisfiable.
        get => _name;
        init => _name = value;
    }
    private readonly string _name;

    
    /// <summary>
    /// Catalog-owned model-facing documentation.
    /// </summary>
    public string? Description
    {
        get => _description;
        init => _description = value;
    }
    private readonly string? _description;

    
    /// <summary>
    /// Catalog-owned JSON object Schema.
    /// </summary>
    public required System.Text.Json.JsonElement InputSchema
    {
        // Expected to be a JSON object schema; the element is stored as given and its shape is not
        // validated here.
        get => _inputSchema;
        init => _inputSchema = value;
    }
    private readonly System.Text.Json.JsonElement _inputSchema;
}

/// <summary>
/// Client-hosted tool offerings and required invocation.
/// </summary>
public sealed record LlmToolChoice
{
    /// <summary>The model decides whether to call a tool.</summary>
    public static LlmToolChoice Auto { get; } = new() { Mode = LlmToolChoiceMode.Auto };

    
    /// <summary>
    /// Client-hosted tool choice policy.
    /// </summary>
    public LlmToolChoiceMode Mode
    {
        get => _mode;
        // Defaults to Auto, the first member, when not set.
        init => _mode = value;
    }
    private readonly LlmToolChoiceMode _mode;

    
    /// <summary>
    /// Required when <see cref="Mode"/> is Specific; ignored otherwise. Must name
    /// one definition in the relevant Tools collection.
    /// </summary>
    public string? Name
    {
        get => _name;
        // Read only in Specific mode; a value given in another mode is ignored rather than
        // rejected, and nothing here checks that it matches an offered tool.
        init => _name = value;
    }
    private readonly string? _name;
}
