using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Current versioned, provider-neutral context snapshot for an SDK-owned agent.
/// </summary>
public sealed record LlmAgentContext
{
    /// <summary>
    /// Gets the context format version.
    /// </summary>
    [JsonRequired]
    public int FormatVersion
    {
        // Defaults to 3 for new snapshots, but JsonRequired makes deserialization fail when the
        // member is missing instead of assuming 3.
        get;
        init;
    } = 3;

    /// <summary>
    /// Gets the context revision.
    /// </summary>
    public long Revision
    {
        get;
        init;
    }

    /// <summary>
    /// Gets context entries.
    /// </summary>
    public IReadOnlyList<LlmAgentContextEntry> Entries
    {
        // Empty by default rather than null when no entries are supplied.
        get;
        init;
    } = Array.Empty<LlmAgentContextEntry>();

    /// <summary>
    /// Gets typed host resources that remain selected for regular user turns, independent of input
    /// history and compaction.
    /// </summary>
    [JsonRequired]
    public IReadOnlyList<InferenceResourceReference> SelectedResources
    {
        // JsonRequired means serialized snapshots must include this list, even when empty; the
        // array default applies only to objects built in code.
        get;
        init;
    } = Array.Empty<InferenceResourceReference>();

    /// <summary>
    /// Gets the version used to validate resource replacement against concurrent host updates.
    /// </summary>
    public InferenceResourceSelectionVersion ResourceSelectionVersion
    {
        // Not required in JSON, so a missing value deserializes to the type's default.
        get;
        init;
    }

    /// <summary>
    /// Gets provider-specific extension data.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData
    {
        get;
        init;
    }
}
