using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// An event produced by streaming inference.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(LlmShellCallEvent), typeDiscriminator: "shellCall")]
[JsonDerivedType(typeof(LlmCompletionEvent), typeDiscriminator: "completion")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public abstract partial record LlmStreamEvent;

/// <summary>
/// The model's initiation of a shell call.
/// </summary>
/// <param name="Call">The model's initiation of the shell call it wishes to make.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmShellCallEvent(
    LlmShellCall Call) : LlmStreamEvent
{
    /// <summary>
    /// The positional parameter is checked here as well as in the init accessor because a
    /// primary-constructor call initializes this field directly and never runs the init accessor
    /// below.
    /// </summary>
    private readonly LlmShellCall _call = Call ?? throw new ArgumentNullException(nameof(Call));

    /// <summary>
    /// Deserialization must supply a call; together with the null checks, an event whose call is
    /// missing or null always fails instead of producing an empty event.
    /// </summary>
    [JsonRequired]
    public LlmShellCall Call
    {
        get => _call;
        // A with-expression or object initializer that sets Call to null throws here, so every
        // instance holds a non-null call.
        init => _call = value ?? throw new ArgumentNullException(nameof(value));
    }
}
