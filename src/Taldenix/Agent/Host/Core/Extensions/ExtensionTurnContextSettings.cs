using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Extensions;

/// <summary>
/// Gives an extension that declares <c>turnContext</c> the same settings every in-process assembly
/// plugin already contributes: how late it may be and whether a late answer fails the run.
/// </summary>
public static class ExtensionTurnContextSettings
{
    /// <summary>The boolean key's name on the settings surface.</summary>
    public const string FailTurnKey = "fail-turn-on-error";

    /// <summary>The deadline key's name on the settings surface.</summary>
    public const string TimeoutKey = "timeout-seconds";

    /// <summary>The settings owner for an extension's turn context.</summary>
    public static string OwnerId(string extensionId) =>
        $"agent-ds.core/turn-context/{extensionId}";

    /// <summary>
    /// The settings definition for <paramref name="manifest"/>, or <see langword="null"/> when it
    /// declares no turn context and so has no settings to expose.
    /// </summary>
    /// <remarks>
    /// Kept as a definition the caller registers with the settings store rather than one this type
    /// writes.
    /// </remarks>
    public static PluginSettingsDefinition? Definition(PluginManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Only an extension manifest that declares a turn context gets settings; any other
        // manifest yields null.
        var declaration = manifest.Extension?.TurnContext;
        if (declaration is null)
        {
            return null;
        }

        // Defaults come from the manifest's declaration, so an unchanged setting matches what the
        // extension asked for.
        return new PluginSettingsDefinition(
            OwnerId(manifest.Id),
            manifest.Name,
            [
                new SettingDefinition(
                    FailTurnKey,
                    SettingValueType.Boolean,
                    SettingScope.Global,
                    JsonSerializer.SerializeToElement(declaration.FailTurnOnError),
                    DisplayName: "Fail the run when turn context fails",
                    ShortDescription: "Fail the run when this extension's turn context fails or is late."),
                new SettingDefinition(
                    TimeoutKey,
                    SettingValueType.Integer,
                    SettingScope.Global,
                    JsonSerializer.SerializeToElement((long)declaration.TimeoutSeconds),
                    DisplayName: "Turn context deadline",
                    ShortDescription: "Seconds this extension's turn context may take.",
                    Constraints: new IntegerConstraints(Minimum: 1, Maximum: 3600))
            ]);
    }
}
