/*
 * An immutable record that names a realtime conversation and its resource scope. Both values pass
 * through RealtimeData helpers whether they are set by the constructor or by an initializer, and
 * ToString keeps them out of string output.
 */
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeConversationReference
{
    private readonly string conversationId;
    private readonly InferenceResourceScope scope;

    /// <summary>
    /// The constructor and the init accessors call the same helpers, so a value set either way is
    /// handled the same.
    /// </summary>
    public RealtimeConversationReference(string ConversationId, InferenceResourceScope Scope)
    {
        conversationId = RealtimeData.Identity(ConversationId);
        scope = RealtimeData.Required(Scope);
    }

    /// <summary>
    /// Deserialization fails when the JSON lacks this property.
    /// </summary>
    [JsonRequired]
    public string ConversationId
    {
        get => conversationId;
        init => conversationId = RealtimeData.Identity(value);
    }

    [JsonRequired]
    public InferenceResourceScope Scope
    {
        get => scope;
        init => scope = RealtimeData.Required(value);
    }

    public override string ToString() => "RealtimeConversationReference { <receipt> }";

    public void Deconstruct(out string ConversationId, out InferenceResourceScope Scope)
    {
        ConversationId = this.ConversationId;
        Scope = this.Scope;
    }
}
