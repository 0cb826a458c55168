using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Checks a manifest's settings definition as a whole before the host takes it.</summary>
internal static class SettingValidation
{
    /// <summary>
    /// Returns the definition once each key is unique and each default has its type's JSON kind;
    /// throws <see cref="InvalidDataException"/> naming the first setting that fails.
    /// </summary>
    public static PluginSettingsDefinition Freeze(PluginSettingsDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var setting in definition.Settings)
        {
            if (!keys.Add(setting.Key))
            {
                throw new InvalidDataException($"The setting '{setting.Key}' of {definition.PluginId} is declared twice.");
            }

            var kind = setting.DefaultValue.ValueKind;
            var fits = setting.Type switch
            {
                SettingValueType.Boolean => kind is JsonValueKind.True or JsonValueKind.False,
                SettingValueType.Integer => kind == JsonValueKind.Number && setting.DefaultValue.TryGetInt64(out _),
                SettingValueType.Number => kind == JsonValueKind.Number,
                SettingValueType.String or SettingValueType.Choice or SettingValueType.Model or SettingValueType.Secret => kind is JsonValueKind.String or JsonValueKind.Null or JsonValueKind.Undefined,
                SettingValueType.StringList or SettingValueType.ChoiceList or SettingValueType.ModelList => kind == JsonValueKind.Array,
                _ => true,
            };
            if (!fits)
            {
                throw new InvalidDataException($"The default of setting '{setting.Key}' of {definition.PluginId} is not a {setting.Type} value.");
            }
        }

        return definition;
    }
}
