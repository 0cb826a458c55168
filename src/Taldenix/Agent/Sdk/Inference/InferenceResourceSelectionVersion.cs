using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Durable revision of a session's resource selection.</summary>
public sealed record InferenceResourceSelectionVersion(string WorkspaceId, string SessionId, long Revision)
{
    /// <summary>Dashboard workspace.</summary>
    [JsonRequired] public string WorkspaceId { get; init; } = WorkspaceId;
    /// <summary>Dashboard session.</summary>
    [JsonRequired] public string SessionId { get; init; } = SessionId;
    /// <summary>Monotonic revision.</summary>
    [JsonRequired] public long Revision { get; init; } = Revision;
    /// <summary>Revision-level unknown data.</summary>
    [JsonExtensionData] public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
