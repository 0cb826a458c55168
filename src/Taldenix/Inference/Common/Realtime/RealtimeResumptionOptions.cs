/*
 * An immutable record that says whether realtime resumption is on and, optionally, which
 * conversation to resume.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeResumptionOptions
{
    private readonly bool enabled;
    private readonly RealtimeConversationReference conversation;

    /// <summary>
    /// Conversation defaults to null and is stored as given; nothing here ties it to Enabled, so
    /// any combination is accepted.
    /// </summary>
    public RealtimeResumptionOptions(
        bool Enabled,
        RealtimeConversationReference Conversation = null)
    {
        enabled = Enabled;
        conversation = Conversation;
    }

    /// <summary>
    /// JSON without an Enabled property fails to deserialize.
    /// </summary>
    [JsonRequired]
    public bool Enabled
    {
        get => enabled;
        init => enabled = value;
    }

    public RealtimeConversationReference Conversation
    {
        get => conversation;
        init => conversation = value;
    }

    public override string ToString() => "RealtimeResumptionOptions { <options> }";

    public void Deconstruct(out bool Enabled, out RealtimeConversationReference Conversation)
    {
        Enabled = this.Enabled;
        Conversation = this.Conversation;
    }
}
