using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.Json;
using Taldenix.Inference.Common.Json;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Caller-owned transport value resuming one persisted agent turn.
/// </summary>
/// <param name="ProviderState">Opaque provider state that must round-trip unchanged.</param>
/// <param name="Entries">
/// The authoritative atomic transcript log. The transport copy snapshots only finalized entries at construction;
/// <see cref="LlmChatMessage"/> counterparts are produced one-to-one for resume.
/// </param>
/// <param name="Status">Whether the persisted turn is waiting for permission or already completed.</param>
public sealed record LlmAgentContext(
    ConnectOneSidedJsonValue ProviderState,
    IReadOnlyList<LlmAgentContextEntry> Entries,
    LlmAgentContextStatus Status)
{
    /// <summary>
    /// An empty context used when creating a fresh agent turn.
    /// </summary>
    public static LlmAgentContext Empty { get; } = new(
        ConnectOneSidedJsonValue.Null,
        Array.Empty<LlmAgentContextEntry>(),
        LlmAgentContextStatus.Open);

    /// <summary>
    /// The frozen runner-visible transcript projected directly into inference work.
    /// </summary>
    [JsonIgnore]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public ReadOnlyCollection<LlmChatMessage> Messages { get; } = CreateMessageProjection(Entries);

    /// <summary>
    /// Builds the transcript projection once, when the record is constructed; the result is a fixed
    /// array, so later changes to the caller's list never reach Messages.
    /// </summary>
    private static ReadOnlyCollection<LlmChatMessage> CreateMessageProjection(
        IReadOnlyList<LlmAgentContextEntry> entries)
    {
        // A null entry list throws here, before any projection exists, so a context cannot be
        // built with no transcript.
        ArgumentNullException.ThrowIfNull(entries);
        // Each entry maps to exactly one message in the same order, so a three-entry log always
        // yields three messages at the same indexes.
        return Array.AsReadOnly(entries.Select(entry => entry.ToChatMessage()).ToArray());
    }
}
