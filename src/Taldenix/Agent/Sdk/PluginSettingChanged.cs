/*
 * Immutable record describing one plugin setting change, with its scope and revision.
 */
using System.Text.Json;

namespace Taldenix.Agent.Sdk;
public sealed record PluginSettingChanged(string PluginId, string Key, SettingsContext Context, JsonElement? Value, bool Cleared, long Revision);
