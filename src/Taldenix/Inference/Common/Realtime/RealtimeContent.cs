/*
 * Polymorphic JSON base for realtime content, tagged "text" or "audio" under "type".
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(RealtimeTextContent), "text")]
[JsonDerivedType(typeof(RealtimeAudioContent), "audio")]
public abstract record RealtimeContent
{
    /// <summary>
    /// Limits subclasses to this assembly.
    /// </summary>
    private protected RealtimeContent()
    {
    }
}
