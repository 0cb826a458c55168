using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Compact caller-owned context supplied to all LLM callback interfaces.
/// CSC1 Agent never stores this context beyond a callback boundary.
/// </summary>
/// <param name="ThreadId">Opaque caller thread identifier.</param>
/// <param name="SessionId">Opaque agent session identifier.</param>
/// <param name="TurnId">Optional active turn identifier.</param>
/// <param name="WorkingDirectory">Optional absolute task scope.</param>
/// <param name="RuntimePolicy">Callback bypass configuration for this hosted turn. Flags are not cryptographic proof.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentCallbackScope(string ThreadId, string SessionId, string? TurnId, string? WorkingDirectory, LlmAgentRuntimePolicy RuntimePolicy) : System.IEquatable<LlmAgentCallbackScope>
{
    /// <summary>
    /// Positional parameters first pass through CallerData in these initializers, so both the
    /// constructor and deserialization store checked values.
    /// </summary>
    private readonly string _threadId = CallerData.Id(ThreadId);
    private readonly string _sessionId = CallerData.Id(SessionId);
    /// <summary>
    /// TurnId and WorkingDirectory use the optional checks, so null is allowed here while ThreadId
    /// and SessionId must be present.
    /// </summary>
    private readonly string? _turnId = CallerData.OptionalId(TurnId);
    /// <summary>
    /// Passing this path check does not clear tool arguments; each tool still checks its own paths.
    /// </summary>
    private readonly string? _workingDirectory = CallerData.OptionalPath(WorkingDirectory);
    /// <summary>
    /// The policy flags only configure callback bypass for this turn and prove nothing about who
    /// set them.
    /// </summary>
    private readonly LlmAgentRuntimePolicy _runtimePolicy = CallerData.Policy(RuntimePolicy);

    /// <summary>Required caller-owned thread identifier.</summary>
    [JsonRequired]
    public string ThreadId { get { return _threadId; } init { _threadId = CallerData.Id(value); } }

    /// <summary>Required caller-owned session identifier.</summary>
    [JsonRequired]
    public string SessionId { get { return _sessionId; } init { _sessionId = CallerData.Id(value); } }

    /// <summary>Optional caller-owned active-turn identifier.</summary>
    public string? TurnId { get { return _turnId; } init { _turnId = CallerData.OptionalId(value); } }

    /// <summary>Optional absolute current task directory. Tool arguments must still be validated by the selected tool.</summary>
    public string? WorkingDirectory { get { return _workingDirectory; } init { _workingDirectory = CallerData.OptionalPath(value); } }

    /// <summary>Callback bypass configuration for this hosted turn.</summary>
    public LlmAgentRuntimePolicy RuntimePolicy { get { return _runtimePolicy; } init { _runtimePolicy = CallerData.Policy(value); } }

    /// <inheritdoc />
    public override string ToString()
    {
        // A fixed redacted text replaces the generated ToString, so thread, session and path
        // values stay out of logs.
        return "LlmAgentCallbackScope { <redacted> }";
    }
}

/// <summary>
/// Structured display content emitted by a caller-owned tool execution.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
[JsonDerivedType(typeof(LlmAgentToolPresentedContent), "content")]
[JsonDerivedType(typeof(LlmAgentToolPresentedDiff), "diff")]
[JsonDerivedType(typeof(LlmAgentToolPresentedTerminal), "terminal")]
public abstract record LlmAgentToolPresentationContent
{
    /// <summary>
    /// Private protected limits subclasses to the listed content, diff and terminal types, so every
    /// "type" value maps to one known shape.
    /// </summary>
    private protected LlmAgentToolPresentationContent() { }
}

/// <summary>
/// Content emitted inside an agent message.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
[JsonDerivedType(typeof(LlmAgentPresentedText), "text")]
[JsonDerivedType(typeof(LlmAgentPresentedImage), "image")]
[JsonDerivedType(typeof(LlmAgentPresentedAudio), "audio")]
[JsonDerivedType(typeof(LlmAgentPresentedResourceLink), "resource-link")]
[JsonDerivedType(typeof(LlmAgentPresentedEmbeddedResource), "embedded-resource")]
public abstract record LlmAgentPresentedContentBlock
{
    /// <summary>
    /// Annotations are on the base, so each content block kind carries them, including those added
    /// later.
    /// </summary>
    private readonly LlmAgentContentAnnotations? _annotations;

    private protected LlmAgentPresentedContentBlock() { }
    /// <summary>Content annotations used by a client renderer.</summary>
    public LlmAgentContentAnnotations? Annotations { get { return _annotations; } init { _annotations = value; } }
}

/// <summary>
/// Embedded resource body for presentation.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
[JsonDerivedType(typeof(LlmAgentPresentedResourceText), "text")]
[JsonDerivedType(typeof(LlmAgentPresentedResourceBytes), "binary")]
public abstract record LlmAgentPresentedResourceBody
{
    /// <summary>
    /// Both nested "text" here and "text" on content blocks are discriminators, but they belong to
    /// separate hierarchies and do not clash.
    /// </summary>
    private protected LlmAgentPresentedResourceBody() { }
}
