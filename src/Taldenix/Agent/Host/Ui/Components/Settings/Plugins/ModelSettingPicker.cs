/*
 * Builds a settings row for choosing a model and a reasoning effort, and reports each change only
 * as a serialized string through the changed callback. The constructor parses the incoming value,
 * finds the matching choice by connection and model id, and fills one dropdown with a header row
 * per connection followed by that connection's model rows. A saved value that matches no choice
 * gets its own section at the top. Both change handlers build the next value from the setting
 * parsed at construction, which is never updated afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Ui.Components.Chat;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using static Avalonia.Automation.AutomationProperties;
using Forms = Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Plugins;

/// <summary>
/// Picker for a model and its reasoning effort.
/// Takes the setting's <c>value</c> string, the available
/// <c>choices</c>, and a <c>changed</c> callback that gets the next
/// serialized value.
/// </summary>
public sealed class ModelSettingPicker : UserControl
{
    internal const string ChooseModel = "Choose a model";

    internal const string ProviderDefault = "Provider default";

    internal const string UnavailableTitle = "Unavailable";

    private readonly IReadOnlyList<ModelChoice> choices;

    private readonly Action<string> changed;

    /// <summary>
    /// Null when the value does not parse. In that case the effort select is disabled and
    /// LevelChanged does nothing.
    /// </summary>
    private readonly ModelSettingValue? parsed;

    public ModelSettingPicker(
        string label,
        string value,
        IReadOnlyList<ModelChoice> choices,
        IReadOnlyList<ModelConnection> connections,
        Action<string> changed,
        Func<Task> open,
        Action? remove = null,
        bool disabled = false)
    {
        this.choices = choices;
        this.changed = changed;
        this.parsed = ModelSettingValue.TryParse(value, out var setting) ? setting : null;
        var chosen = parsed is null
            ? null
            : choices.FirstOrDefault(choice =>
                string.Equals(choice.ConnectionId, parsed.ConnectionId, System.StringComparison.Ordinal)
                && string.Equals(choice.ModelId, parsed.ModelId, System.StringComparison.Ordinal));
        // An unparseable value falls back to its trimmed raw text, so "  foo " is still listed as
        // the unavailable entry "foo".
        var modelKey = parsed?.ModelKey ?? value.Trim();
        // A blank or whitespace value is not unavailable; the dropdown just shows the "Choose a
        // model" placeholder.
        var unavailable = !string.IsNullOrWhiteSpace(value) && chosen is null;
        var options = new List<ModelOption>();
        if (unavailable)
        {
            options.Add(new(
                "section:Unavailable",
                UnavailableTitle,
                null,
                null,
                null,
                null,
                null,
                false,
                UnavailableTitle,
                new ShownList<string>([modelKey]),
                true));
            // This row has a null route, so the selection handler ignores it and choosing it emits
            // nothing.
            options.Add(new(modelKey, modelKey, null, null, null, null, null, true, UnavailableTitle, ShownList<string>.Empty, false));
        }

        foreach (var section in ModelSections.Group(choices, connections))
        {
            options.Add(new(
                $"section:{section.ConnectionId}",
                section.Title,
                section.Note,
                null,
                null,
                null,
                section.ProviderId,
                false,
                section.Title,
                new ShownList<string>(section.Models.Select(choice => choice.DisplayName)),
                true));
            // Model rows are keyed with the same ModelKey form as the parsed value, which lets the
            // selection handler compare them against modelKey.
            options.AddRange(section.Models.Select(choice =>
                new ModelOption(Key(choice), choice.DisplayName, null, choice.Route, null, null, null, false, section.Title, ShownList<string>.Empty, false)));
        }

        var model = ModelSections.Picker(() => chosen?.DisplayName ?? string.Empty);
        model.PlaceholderText = unavailable ? $"{modelKey} (unavailable)" : ChooseModel;
        model.IsEnabled = !disabled;
        model.Classes.Add("model-setting-model");
        model.ItemsSource = options;
        model.Text = chosen?.DisplayName ?? string.Empty;
        model.DropDownOpened += (_, _) => open();
        model.SelectionChanged += (_, _) =>
        {
            // Header rows and the unavailable row have no route and are skipped. Selecting the
            // model already saved is also skipped, so the same value is not emitted again.
            if (model.SelectedItem is ModelOption selected
                && selected.Route is not null
                && selected.Key != modelKey)
                this.ModelChanged(selected.Key);
        };

        var allowed = chosen?.Capabilities?.ReasoningLevels;
        // An empty level list is treated like a missing one, and null is passed to Offered.
        var levels = ThinkingLevels.Offered(allowed is { Count: > 0 } ? allowed : null);
        // The empty string stands for the provider default and is listed first. It is also the
        // selected value when the saved setting has no level or does not parse.
        var effort = Forms.Select(
            new List<(string Value, string Label)>
            {
                (string.Empty, ProviderDefault)
            }
            .Concat(levels.Select(level => (level.Value, ThinkingLevels.Label(level))))
            .ToList(),
            parsed?.Level?.Value ?? string.Empty,
            this.LevelChanged,
            ProviderDefault);
        effort.IsEnabled = !disabled && parsed is not null;
        effort.Classes.Add("model-setting-effort");

        // The model picker fills the star column, effort takes the middle column, and the optional
        // remove button takes the last.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        Grid.SetColumn(effort, 1);
        effort.MinWidth = 112;
        effort.MaxWidth = 160;
        panel.Children.Add(model);
        panel.Children.Add(effort);
        if (remove is not null)
        {
            var removeButton = Forms.Button("Remove", "destructive", () =>
            {
                remove();
                return Task.CompletedTask;
            }, ButtonSize.Sm, !disabled);
            SetName(removeButton, $"Remove {label}");
            Grid.SetColumn(removeButton, 2);
            panel.Children.Add(removeButton);
        }

        SetName(this, label);
        Classes.Add("model-setting-picker");
        Content = panel;
    }

    private static string Key(ModelChoice choice) =>
        new ModelSettingValue(choice.ConnectionId, choice.ModelId).ModelKey;

    private void ModelChanged(string key)
    {
        // A key that matches no choice emits nothing.
        var choice = choices.FirstOrDefault(candidate => Key(candidate) == key);
        if (choice is null)
            return;
        var allowed = choice.Capabilities?.ReasoningLevels;
        // The previous level carries over only if the new model offers it. For example, a saved
        // level that the newly picked model does not offer becomes null, which means provider
        // default.
        LlmReasoningLevel? level = parsed?.Level is { } previous
            && ThinkingLevels.Offered(allowed is { Count: > 0 } ? allowed : null).Contains(previous)
                ? previous
                : null;
        this.changed(new ModelSettingValue(choice.ConnectionId, choice.ModelId, level).ToString());
    }

    private void LevelChanged(string level)
    {
        if (parsed is null)
            return;
        // The with-expression keeps the parsed connection and model and replaces only the level.
        // An empty selection clears the level.
        var next = parsed with
        {
            Level = string.IsNullOrEmpty(level) ? null : LlmReasoningLevel.Parse(level)
        };
        // Records compare by value, so picking the level that is already saved emits nothing.
        if (next != parsed)
            this.changed(next.ToString());
    }
}
