using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Taldenix.Agent.Host.Ui.Components.Chat;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>Model choices grouped the way the composer presents them.</summary>
public static class ModelSections
{
    public const string NotSignedIn = "Not signed in";
    public const string CouldNotList = "Couldn't list models";
    public const string LoadingModels = "Loading models…";

    public static IReadOnlyList<ModelSection> Group(
        IReadOnlyList<ModelChoice> choices,
        IReadOnlyList<ModelConnection> connections,
        IReadOnlyList<string>? listing = null)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(connections);

        var sections = new List<ModelSection>();
        // Declared connections come first in their given order; a repeated id keeps only its first
        // section, and the same set stops undeclared choices from adding a second one.
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var connection in connections)
            if (emitted.Add(connection.ConnectionId))
            {
                var models = choices.Where(choice => choice.ConnectionId == connection.ConnectionId).ToArray();
                var loading = listing is not null && listing.Contains(connection.ConnectionId, StringComparer.Ordinal);
                sections.Add(new ModelSection(connection.ConnectionId, Title(connection), connection.ProviderId, models, Note(connection, models.Length, loading)));
            }

        // Choices whose connection was not declared still get a section of their own.
        foreach (var choice in choices)
            if (emitted.Add(choice.ConnectionId))
            {
                // Undeclared connections have no metadata, so the id doubles as the title and no
                // note is shown.
                var models = choices.Where(other => other.ConnectionId == choice.ConnectionId).ToArray();
                sections.Add(new ModelSection(choice.ConnectionId, choice.ConnectionId, choice.ProviderId, models, null));
            }

        return sections.AsReadOnly();
    }

    /// <summary>
    /// Model picker for the composer: folds open on focus to show every route without needing a keystroke,
    /// and text that names no route falls back to the current model.
    /// </summary>
    public static AutoCompleteBox Picker(Func<string> current)
    {
        ArgumentNullException.ThrowIfNull(current);

        var box = new AutoCompleteBox
        {
            MinimumPrefixLength = 0,
            FilterMode = AutoCompleteFilterMode.Custom,
            ItemFilter = (typed, item) => item is ModelOption option && option.Matches(typed),
            ItemSelector = (typed, item) => item is ModelOption { Route: not null } option ? option.Label : typed ?? string.Empty,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ModelOption>((option, _) => option?.View(), supportsRecycling: false)
        };

        void Unfold()
        {
            if (box.IsDropDownOpen) return;
            // Clearing the text ahead of the fold keeps the filter from hiding routes behind the
            // one already written, so opening always reveals the whole list.
            box.Text = string.Empty;
            box.IsDropDownOpen = true;
        }

        void Commit()
        {
            if (box.SelectedItem is not ModelOption { Route: not null })
                box.Text = current();
        }

        box.GotFocus += (_, _) => Unfold();
        // The list's items take no focus: a press on one moved focus out of the text, and the box,
        // taking it back, closed the list before the item was chosen.
        box.TemplateApplied += (_, args) =>
        {
            if (args.NameScope.Find<ListBox>("PART_SelectingItemsControl") is { } list)
                list.ContainerPrepared += (_, prepared) => prepared.Container.Focusable = false;
        };
        box.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, _) =>
        {
            // A press reopens the list only when the box is empty or still shows the current
            // model, so clicking inside typed text never wipes it.
            if (!box.IsDropDownOpen && (string.IsNullOrEmpty(box.Text) || box.Text == current()))
                Unfold();
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        box.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, args) =>
        {
            if (args.Key == Avalonia.Input.Key.Escape)
                Commit();
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        box.LostFocus += (_, _) =>
        {
            // Focus can move among the box's own parts; only leaving the box entirely resets the
            // text.
            if (!box.IsKeyboardFocusWithin)
                Commit();
        };

        return box;
    }

    private static string Title(ModelConnection connection) =>
        string.IsNullOrWhiteSpace(connection.DisplayName) ? connection.ConnectionId : connection.DisplayName.Trim();

    private static string? Note(ModelConnection connection, int models, bool loading)
    {
        // Sign-in state outranks loading and diagnostics; only an explicit false counts as signed
        // out.
        if (connection.IsAuthenticated == false) return NotSignedIn;
        if (loading && models == 0) return LoadingModels;
        var diagnostic = string.IsNullOrWhiteSpace(connection.Diagnostic) ? null : connection.Diagnostic.Trim().TrimEnd('.');
        // The diagnostic is trimmed and loses trailing dots, so " Rate limited. " gives "Rate
        // limited". With no models and no diagnostic the note is CouldNotList; with models it may
        // be null.
        return models == 0 ? diagnostic ?? CouldNotList : diagnostic;
    }
}
