using System.Text.Json;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request writing top-level keyed updates (<paramref name="Set"/>) and
/// removals (<paramref name="Cleared"/>) to a settings document.</summary>
/// <param name="ProjectId">Null for the user-level document.</param>
public sealed record SettingsSave(Guid? ProjectId, IReadOnlyDictionary<string, JsonElement> Set, IReadOnlyList<string> Cleared);
