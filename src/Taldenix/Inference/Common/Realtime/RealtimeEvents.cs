/*
 * Realtime event records built around a RealtimeEventIdentity of optional identifiers; the event
 * base and the audio artifact reject a null identity or resource, whether passed to the
 * constructor or set later.
 */
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;
namespace Taldenix.Inference.Common.Realtime;
/// <summary>Timestamp-free identity carrier for every realtime notification.</summary>
public sealed record RealtimeEventIdentity(
    string? EventId = null,
    string? ResponseId = null,
    string? ItemId = null,
    int? OutputIndex = null,
    int? ContentIndex = null)
{
    /// <summary>
    /// Replaces the generated member listing, so none of the identifier values appear in this
    /// output.
    /// </summary>
    public override string ToString() => "RealtimeEventIdentity { <identity> }";
}
/// <summary>Base for realtime event notifications.</summary>
public abstract record RealtimeEvent
{
    [JsonRequired] public RealtimeEventIdentity Identity { get; init => field = RealtimeData.Required(value); }
    /// <summary>
    /// Assigning through the property runs the constructor argument through the init null check.
    /// </summary>
    protected RealtimeEvent(RealtimeEventIdentity Identity) => this.Identity = Identity;
    /// <summary>
    /// Clones the runtime type, shallowly, so the copy shares this Identity instance.
    /// </summary>
    public virtual RealtimeEvent CreateCopy() => this with { };
    public void Deconstruct(out RealtimeEventIdentity Identity) => Identity = this.Identity;
}
/// <summary>Typed output audio artifact whose bytes remain addressable by an immutable descriptor.</summary>
public sealed record RealtimeAudioArtifact(
   RealtimeEventIdentity Identity,
   InferenceResourceDescriptor Resource,
    RealtimeAudioConfig? Audio = null)
{
    /// <summary>
    /// The initializer checks the constructor argument; the init accessor checks later assignments
    /// such as with expressions.
    /// </summary>
    [JsonRequired] public RealtimeEventIdentity Identity { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Identity);
    [JsonRequired] public InferenceResourceDescriptor Resource { get; init => field = RealtimeData.Required(value); } = RealtimeData.Required(Resource);
    public InferenceResourceSelectionVersion? SelectionVersion { get; init; }
    public override string ToString() => "RealtimeAudioArtifact { <data> }";
}
