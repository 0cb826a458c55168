using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// A request to create a managed context cache.
/// </summary>
public sealed record LlmContextCacheCreate
{
    /// <summary>
    /// Set through the required init accessors; null! only satisfies nullability until then.
    /// </summary>
    private readonly string _modelId = null!;
    private readonly IReadOnlyList<LlmChatMessage> _messages;
    private readonly IReadOnlyList<LlmClientToolDefinition> _tools;
    private readonly LlmContextCacheCreateCorrelation _correlation = null!;

    public LlmContextCacheCreate()
    {
        // Empty defaults, so Messages and Tools are never null when they are not set.
        _messages = Array.Empty<LlmChatMessage>();
        _tools = Array.Empty<LlmClientToolDefinition>();
    }

    /// <summary>Model the cache is created for.</summary>
    public required string ModelId
    {
        get => _modelId;
        // Routed through CacheContractData.Required so the model id is checked when it is set.
        init => _modelId = CacheContractData.Required(value);
    }

    /// <summary>Cached system instructions.</summary>
    public string? Instructions { get; init; }

    /// <summary>Ordered cached message sequence.</summary>
    public IReadOnlyList<LlmChatMessage> Messages
    {
        get => _messages;
        // Stored through CacheContractData.Copy rather than kept as the caller's list reference.
        init => _messages = CacheContractData.Copy(value);
    }

    /// <summary>Cached tool definitions.</summary>
    public IReadOnlyList<LlmClientToolDefinition> Tools
    {
        get => _tools;
        init => _tools = CacheContractData.Copy(value);
    }

    /// <summary>Tool selection mode.</summary>
    public LlmToolChoice ToolChoice { get; init; }

    /// <summary>Resource display name.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Operation correlation for the Create.</summary>
    public required LlmContextCacheCreateCorrelation Correlation
    {
        get => _correlation;
        // Null is rejected when set; the required modifier alone does not forbid an explicit null.
        init => _correlation = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Resource access used by the request.</summary>
    public IInferenceResourceAccess? Resources { get; init; }

    /// <summary>Requested time to live.</summary>
    public TimeSpan? TimeToLive { get; init; }

    /// <summary>Requested absolute expiration.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// A fixed text, so logging the request does not print instructions, messages or tools.
    /// </summary>
    public override string ToString() => "LlmContextCacheCreate { <request> }";
}

/// <summary>
/// Client-generated correlation of a cache Create operation.
/// </summary>
public sealed record LlmContextCacheCreateCorrelation(string OperationId, string ReconciliationDisplayName)
{
    /// <summary>
    /// Checks the positional parameters when the primary constructor runs; the init accessors below
    /// check later assignments, for example through a with expression.
    /// </summary>
    private readonly string _operationId = CacheContractData.Required(OperationId);
    private readonly string _reconciliationDisplayName = CacheContractData.Required(ReconciliationDisplayName);

    /// <summary>
    /// JSON deserialization fails if this property is absent.
    /// </summary>
    [JsonRequired]
    public string OperationId
    {
        get => _operationId;
        init => _operationId = CacheContractData.Required(value);
    }

    [JsonRequired]
    public string ReconciliationDisplayName
    {
        get => _reconciliationDisplayName;
        init => _reconciliationDisplayName = CacheContractData.Required(value);
    }
}
