using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// Opaque continuation state owned by one concrete LLM implementation.
///
/// Portable orchestration can identify the owning implementation and treat this
/// value as an opaque payload; portable code must not inspect or interpret the
/// contents.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmContinuationState
{
    
    /// <summary>
    /// Format version of this save.
    /// </summary>
    [JsonRequired]
    public int FormatVersion
    {
        get => _formatVersion;
        init => _formatVersion = value;
    }
    private readonly int _formatVersion;

    
    /// <summary>
    /// Identifies the concrete implementation that may resume from the payload.
    /// </summary>
    public required string ImplementationId
    {
        get => _implementationId;
        // Required only forces the member to be set; null or empty identifiers are not rejected
        // here.
        init => _implementationId = value;
    }
    private readonly string _implementationId;

    
    /// <summary>
    /// Identifies the model for which the continuation state is valid.
    /// </summary>
    public required string ModelId
    {
        get => _modelId;
        init => _modelId = value;
    }
    private readonly string _modelId;

    
    /// <summary>
    /// Identifies the scope in which the state was issued.
    /// </summary>
    public required string ScopeId
    {
        get => _scopeId;
        init => _scopeId = value;
    }
    private readonly string _scopeId;

    
    /// <summary>
    /// Implementation-owned opaque payload. The contents are produced by the concrete implementation
    /// and may be copied by portable code but must not be inspected or interpreted outside that implementation.
    /// </summary>
    public required string Payload
    {
        get => _payload;
        // Kept as an opaque string; portable code may copy it between messages but must leave its
        // content as produced.
        init => _payload = value;
    }
    private readonly string _payload;

    
    /// <summary>
    /// Input tokens the model reported for the turn, when it reported any.
    /// Absent when the provider gave no input-token count.
    /// </summary>
    public long? InputTokens
    {
        get => _inputTokens;
        // Null means no count was reported, which is distinct from a reported zero.
        init => _inputTokens = value;
    }
    private readonly long? _inputTokens;

    
    /// <summary>
    /// Output tokens the model reported for the turn, when it reported any.
    /// Absent when the provider gave no output-token count.
    /// </summary>
    public long? OutputTokens
    {
        get => _outputTokens;
        init => _outputTokens = value;
    }
    private readonly long? _outputTokens;

    /// <summary> Defines a new instance of <see cref="LlmContinuationState" />. </summary>
    public LlmContinuationState()
    {
        // A parameterless construction, including JSON deserialization, starts at format version
        // 2; the required FormatVersion member then overwrites it from the payload.
        this._formatVersion = 2;
    }

    /// <summary> Returns a string that represents the current object. </summary>
    public override string ToString()
    {
        // Fixed text so logging or debugging never prints the payload or identifiers of state that
        // portable code must not interpret.
        return "LlmContinuationState { opaque }";
    }
}
