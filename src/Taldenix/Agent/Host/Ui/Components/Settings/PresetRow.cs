using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>An integer the plugin named rather than let the user type.</summary>
public sealed class PresetRow : Watching<PresetRow.Shown>
{
    private readonly SettingDefinition definition;
    private readonly IPluginSettings store;
    private readonly IReadOnlyList<(long Value, string Label)> presets;
    private readonly SettingLine line;
    private PluginSettingValues? values;
    private string? error;
    private long? controlValue;

    /// <summary>Creates the row.</summary>
    public PresetRow(SettingDefinition definition, IPluginSettings store,
                     IReadOnlyList<(long Value, string Label)> presets)
    {
        this.definition = definition;
        this.store = store;
        this.presets = presets;

        Name = definition.Key;
        Classes.Add("setting-row");
        AutomationProperties.SetName(this, definition.DisplayName);

        line = new SettingLine(
            definition,
            () => CommitAsync(values => values.Clear(definition.Key), fromControl: false));
        Content = line.View;
    }

    /// <summary>
    /// Only its own setting's changes need watching, which InitializeAsync subscribes to.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners => [];

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        Own(await store.SubscribeAsync(
            (change, _) =>
            {
                if (change.Key == definition.Key) Refresh();
                return ValueTask.CompletedTask;
            },
            cancellationToken));
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var current = await store.GetAsync(SettingsContext.User, cancellationToken);
        values = current;
        return new Shown(current.Get<long>(definition.Key), current.IsStored(definition.Key), error);
    }

    protected override void Render(Shown? previous, Shown current)
    {
        // Recreated only when the value changes, so an unrelated change does not put an open
        // drop-down out from under the user.
        if (current.Value != controlValue)
        {
            var value = current.Value;
            var options = presets
                .Select(preset => (
                    preset.Value.ToString(CultureInfo.InvariantCulture), preset.Label))
                .ToList();
            // A stored value that matches no preset is added at the top under its own number and
            // unit, so the drop-down can still show it as selected instead of silently showing
            // another preset.
            if (!presets.Any(preset => preset.Value == value))
                options.Insert(0, (value.ToString(CultureInfo.InvariantCulture),
                    (value.ToString(CultureInfo.CurrentCulture) + " " + SettingRules.UnitText(definition.Unit)).TrimEnd()));

            var key = definition.Key;
            var control = Forms.Select(options,
                value.ToString(CultureInfo.InvariantCulture),
                chosen => CommitAsync(values => values.Set(key, long.Parse(chosen, CultureInfo.InvariantCulture))));
            AutomationProperties.SetName(control, definition.DisplayName);
            line.Control = control;
            controlValue = value;
        }

        line.Show(current.Stored, current.Error);
    }

    private async Task CommitAsync(Action<PluginSettingValues> change, bool fromControl = true)
    {
        if (values is null) return;
        try
        {
            change(values);

            // The new value is rendered back from the store, not taken from the control, so a value
            // the plugin rejects cannot be shown as having been set. On failure controlValue is
            // cleared, so the refresh below rebuilds the drop-down from the still-stored value.
            controlValue = fromControl ? values.Get<long>(definition.Key) : null;
            await store.SaveAsync(values);
            error = null;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        {
            error = exception.Message;
            controlValue = null;
        }

        Refresh();
    }

    /// <summary>What the row is showing at one moment.</summary>
    public sealed record Shown(long Value, bool Stored, string? Error);
}
