using System.Text.Json;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>The stored project and user settings documents.</summary>
/// <param name="ProjectId">The project the results are scoped to (null for
/// user-only runs).</param>
/// <param name="ProjectValues">The keys stored at project scope.</param>
/// <param name="UserValues">The keys stored at user scope.</param>
public sealed record SettingsStored(Guid? ProjectId, IReadOnlyDictionary<string, JsonElement> ProjectValues, IReadOnlyDictionary<string, JsonElement> UserValues);
