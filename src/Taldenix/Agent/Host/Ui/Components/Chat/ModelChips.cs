/*
 * Drives the chat header's model picker and its thinking-level and service-tier chips from the
 * selected conversation. ReadAsync combines the selected session snapshot with the connections
 * listed by an optional model catalog into a Shown record. Render pushes that record into the
 * Avalonia controls and rebuilds a list only when its value differs from the previous render. User
 * picks go back through the session commands, using the session read last. A syncing flag set
 * during Render keeps the selection handlers from turning programmatic updates into commands.
 */
using System.Diagnostics.CodeAnalysis;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// The model, thinking, and priority pickers.
/// </summary>
public sealed class ModelChips : Watching<ModelChips.Shown>
{
    private readonly ISessionsView sessions;
    private readonly ISessionCommands commands;
    private readonly NotificationRouter notifications;
    /// <summary>
    /// Null when no InferenceModelCatalog is registered; connection loading and the catalog
    /// subscription are then skipped, and the picker shows only the snapshot's own models.
    /// </summary>
    private readonly InferenceModelCatalog? catalog;
    private readonly Avalonia.Controls.AutoCompleteBox model;
    private readonly Avalonia.Controls.ComboBox thinking = new();
    private readonly Avalonia.Controls.ComboBox tier = new();
    private readonly CompositionTarget target;
    /// <summary>
    /// The last connections listed successfully; ReadAsync passes them to ModelSections.Group.
    /// </summary>
    private IReadOnlyList<ModelConnection> connections = [];
    /// <summary>
    /// Set when listing the connections fails and cleared on the next success; while set, ReadAsync
    /// puts a problem header at the top of the picker.
    /// </summary>
    private string? connectionsProblem;
    /// <summary>
    /// Recomputed on every render, and handed to the picker as a lambda so the picker reads the
    /// current label rather than the one at construction.
    /// </summary>
    private string shownLabel = string.Empty;
    /// <summary>
    /// The snapshot captured by the last ReadAsync; the handlers use its Id and model list, so
    /// commands target the conversation as it was last read.
    /// </summary>
    private ConversationSnapshot? active;
    /// <summary>
    /// True only while Render writes to the controls, so its own item and selection changes are not
    /// sent back as commands.
    /// </summary>
    private bool syncing;

    public ModelChips(
        ShellContext shell,
        ISessionsView sessions,
        ISessionCommands commands,
        NotificationRouter notifications)
    {
        this.sessions = sessions;
        this.commands = commands;
        this.notifications = notifications;
        catalog = shell.Services.GetService<InferenceModelCatalog>();
        model = ModelSections.Picker(() => this.shownLabel);
        model.Classes.Add("model-chip");
        tier.Classes.Add("tier-chip");
        // The task is discarded; LoadConnectionsAsync catches its own failures except
        // cancellation.
        model.DropDownOpened += (_, _) => LoadConnectionsAsync();
        model.DropDownClosed += (_, _) =>
        {
            // A model is applied when the list closes on it (Enter or a click), not as Down or Up
            // pass it; Escape puts the typed text back, so the item moved to is not taken. Header
            // rows carry no route, so picking a section title or the connections problem row does
            // nothing.
            if (syncing || model.SelectedItem is not ModelOption { Route: { } route } chosen || model.Text != chosen.Label)
                return;
            _ = ApplyModelAsync(route);
        };
        thinking.SelectionChanged += (_, _) =>
        {
            if (syncing || active is not { } session)
                return;
            // An empty Tag belongs to the "Provider default" row that Render adds first, and is
            // sent as null; any other tag is parsed back into a level.
            if (thinking.SelectedItem is Avalonia.Controls.ComboBoxItem
                {
                    Tag: string selected,
                })
                _ = this.commands.SetThinkingLevelAsync(
                    session.Id,
                    selected.Length == 0 ? null : LlmReasoningLevel.Parse(selected));
        };
        tier.SelectionChanged += (_, _) =>
        {
            if (syncing || active is not { } session)
                return;
            // Only non-empty tags are handled. Auto is sent as null, so the session stores no
            // tier, and ReadAsync maps that null back to Auto.
            if (tier.SelectedItem is Avalonia.Controls.ComboBoxItem
                {
                    Tag: string { Length: > 0 } selected,
                })
            {
                var parsed = LlmServiceTier.Parse(selected);
                _ = this.commands.SetServiceTierAsync(session.Id, Equals(parsed, LlmServiceTier.Auto) ? null : parsed);
            }
        };
        var controls = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Spacing = 7,
        };
        controls.Classes.Add("model-controls");
        controls.Children.Add(new Host.Ui.Components.PickerChip(model));
        controls.Children.Add(new Host.Ui.Components.PickerChip(thinking));
        controls.Children.Add(new Host.Ui.Components.PickerChip(tier));
        // The three chips sit in a composition target named "model-controls"; Render keeps its
        // Scope set to the selected session.
        target = new()
        {
            TargetName = "model-controls",
            Content = controls,
        };
        Content = target;
    }

    /// <summary>
    /// The result keeps the order of LlmServiceTier.Known, and only the tiers the model lists are
    /// kept. A missing model, missing capabilities or an empty list gives an empty array, and
    /// Render then hides the tier chip.
    /// </summary>
    internal static IReadOnlyList<LlmServiceTier> OfferedTiers(ModelChoice? model)
    {
        var supported = model?.Capabilities?.ServiceTiers;
        return supported is { Count: > 0 }
            ? LlmServiceTier.Known.Where(supported.Contains).ToArray()
            : [];
    }

    /// <summary>
    /// The conversation change feed is what makes the base class read and render again.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new UiChangeSubscription(sessions.ConversationChanges.SubscribeChangesAsync),
    ];

    /// <summary>
    /// Catalog change callbacks are posted to the UI thread, so reloading and Refresh run there.
    /// The subscription is handed to Own, and one load runs straight away so the first render has
    /// connections.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (catalog is null)
            return;
        // The finder fetches; this repaints in the UI context it lands in.
        var subscription = await catalog.SubscribeChangesAsync(
            _ =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => LoadConnectionsAsync());
                return ValueTask.CompletedTask;
            },
            cancellationToken);
        Own(subscription);
        await LoadConnectionsAsync();
    }

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        // Reading also records the snapshot in active, which the handlers use later.
        var snapshot = active = sessions.Selected;
        // Because && binds tighter than ||, a null snapshot hides the chips by itself. A snapshot
        // hides them only when it has no models and no connections being listed, and no
        // connections or listing problem are known either.
        if (snapshot is null || snapshot.Models.Count == 0 &&
            snapshot.ListingConnections.Count == 0 && connections.Count == 0 &&
            connectionsProblem is null)
            return Task.FromResult(new Shown(
                Scope: new SurfaceScopeContext(null, null),
                Visible: false,
                Options: ShownList<ModelOption>.Empty,
                Selected: string.Empty,
                Placeholder: string.Empty,
                Locked: true,
                Busy: false,
                Levels: ShownList<LlmReasoningLevel>.Empty,
                Thinking: string.Empty,
                Tiers: ShownList<LlmServiceTier>.Empty,
                Tier: string.Empty));
        var options = new List<ModelOption>();
        // The problem row has no route, so the DropDownClosed handler ignores it if it is picked.
        if (connectionsProblem is { } problem)
            options.Add(new(
                "problem:connections",
                "Couldn't list models",
                problem,
                null,
                null,
                null,
                problem,
                false,
                "Couldn't list models",
                ShownList<string>.Empty,
                IsHeader: true));
        // Each section becomes a header row followed by its models. The header's key is "section:"
        // plus the connection id, and it carries the names of its models.
        foreach (var section in ModelSections.Group(snapshot.Models, connections, snapshot.ListingConnections))
        {
            options.Add(new(
                "section:" + section.ConnectionId,
                section.Title,
                section.Note,
                null,
                null,
                null,
                section.ProviderId,
                false,
                section.Title,
                new ShownList<string>(section.Models.Select(choice => choice.DisplayName)),
                IsHeader: true));
            // Model rows are keyed by ModelKeys.For on the route, the same key used for Selected
            // below, so Render can match the current model. The flag is true only when
            // ModelAvailabilityText reports the state "unavailable".
            options.AddRange(section.Models.Select(choice => new ModelOption(
                ModelKeys.For(choice.Route),
                choice.DisplayName,
                null,
                choice.Route,
                ModelAvailabilityText.Label(choice),
                ModelAvailabilityText.Details(choice),
                null,
                ModelAvailabilityText.State(choice) == "unavailable",
                section.Title,
                ShownList<string>.Empty,
                IsHeader: false)));
        }
        // With no current model, the placeholder is "Loading models…" while any connection is
        // still listing, "Couldn't list models" when there are no models, and "model" otherwise.
        // An unset level shows as an empty string, which matches the Provider default tag, and an
        // unset tier shows as Auto.
        return Task.FromResult(new Shown(
            Scope: ShellScope.Selected(sessions),
            Visible: true,
            Options: new ShownList<ModelOption>(options),
            Selected: snapshot.Model is null ? string.Empty : ModelKeys.For(snapshot.Model.Route),
            Placeholder: snapshot.Model?.DisplayName ?? (
                snapshot.ListingConnections.Count > 0 ? "Loading models…" :
                snapshot.Models.Count == 0 ? "Couldn't list models" : "model"),
            Locked: snapshot.Busy || snapshot.Session.WorkspacePending,
            Busy: snapshot.Busy,
            Levels: new ShownList<LlmReasoningLevel>(ThinkingLevels.Offered(
                snapshot.Model?.Capabilities?.ReasoningLevels)),
            Thinking: snapshot.ThinkingLevel?.Value ?? string.Empty,
            Tiers: new ShownList<LlmServiceTier>(OfferedTiers(snapshot.Model)),
            Tier: (snapshot.ServiceTier ?? LlmServiceTier.Auto).Value));
    }

    protected override void Render(Shown? previous, [DisallowNull] Shown current)
    {
        // When the record is hidden, the controls keep whatever they held before.
        IsVisible = current.Visible;
        if (!current.Visible)
            return;
        target.Scope = current.Scope;
        // The finally block clears the flag even if a control throws, so later user picks are
        // still handled.
        syncing = true;
        try
        {
            if (previous?.Options != current.Options)
                model.ItemsSource = current.Options.ToArray();
            // Only rows with a route can match, so a header is never shown as the selection; with
            // no selected model the label is empty.
            shownLabel = current.Options.FirstOrDefault(option =>
                option.Route is not null && option.Key == current.Selected)?.Label ?? string.Empty;
            // Never overwrite what's typed mid-query.
            if (previous?.Options != current.Options || previous?.Selected != current.Selected)
            {
                // While the box has keyboard focus the typed text is kept, and it is refreshed
                // only on a later change to the options or the selection.
                if (!model.IsKeyboardFocusWithin)
                    model.Text = shownLabel;
            }
            model.PlaceholderText = current.Placeholder;
            model.IsEnabled = !current.Locked;
            if (previous?.Levels != current.Levels)
            {
                thinking.Items.Clear();
                thinking.Items.Add(new Avalonia.Controls.ComboBoxItem
                {
                    Content = "Provider default",
                    Tag = string.Empty,
                });
                foreach (var level in current.Levels)
                    thinking.Items.Add(new Avalonia.Controls.ComboBoxItem
                    {
                        Content = ThinkingLevels.Label(level),
                        Tag = level.Value,
                    });
            }
            // The item is reselected by Tag; when no Tag matches, SelectedItem becomes null.
            if (previous?.Levels != current.Levels || previous?.Thinking != current.Thinking)
                thinking.SelectedItem = thinking.Items.OfType<Avalonia.Controls.ComboBoxItem>()
                    .FirstOrDefault(item => item.Tag is string selected && selected == current.Thinking);
            thinking.IsEnabled = !current.Locked;
            tier.IsVisible = current.Tiers.Count > 0;
            if (previous?.Tiers != current.Tiers)
            {
                tier.Items.Clear();
                foreach (var selected in current.Tiers)
                    tier.Items.Add(new Avalonia.Controls.ComboBoxItem
                    {
                        Content = TierLabel(selected),
                        Tag = selected.Value,
                    });
            }
            if (previous?.Tiers != current.Tiers || previous?.Tier != current.Tier)
                tier.SelectedItem = tier.Items.OfType<Avalonia.Controls.ComboBoxItem>()
                    .FirstOrDefault(item => item.Tag is string selected && selected == current.Tier);
            // Unlike the model and thinking chips, the tier chip stays enabled while the workspace
            // is pending and locks only while busy.
            tier.IsEnabled = !current.Busy;
        }
        finally
        {
            syncing = false;
        }
    }

    /// <summary>
    /// Tiers other than the four named here show their raw Value.
    /// </summary>
    private static string TierLabel(LlmServiceTier tier)
    {
        if (Equals(tier, LlmServiceTier.Auto))
            return "Auto";
        if (Equals(tier, LlmServiceTier.Economy))
            return "Economy";
        if (Equals(tier, LlmServiceTier.Standard))
            return "Standard";
        if (Equals(tier, LlmServiceTier.Fast))
            return "Fast";
        return tier.Value;
    }

    /// <summary>
    /// A successful load replaces the list and clears any problem. ObjectDisposedException is
    /// ignored without a refresh, and OperationCanceledException is not caught here.
    /// </summary>
    private async Task LoadConnectionsAsync()
    {
        if (catalog is null)
            return;
        try
        {
            connections = await catalog.ListConnectionsAsync();
            connectionsProblem = null;
            Refresh();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Connections exist but can't be listed: saying nothing would read as an
            // empty picker, which is indistinguishable from "nothing configured".
            Serilog.Log.Warning(exception, "Model list could not read the configured connections");
            // This text appears in the problem header row the next time ReadAsync runs.
            connectionsProblem = "The configured connections could not be read: " + exception.Message;
            Refresh();
        }
    }

    /// <summary>
    /// The choice is looked up in the session's own model list, so a route the session does not
    /// offer does nothing. After the model is set, the notice is shown only when the conversation
    /// already has loaded or older messages. The choice is remembered last.
    /// </summary>
    private async Task ApplyModelAsync(ModelRoute route)
    {
        // Route identity only, the one the session store persists — text match would
        // fold "gpt-4.1" into "gpt-4.1-mini" and write the wrong one.
        if (active is not { } session || session.Model?.Route == route)
            return;
        var choice = session.Models.FirstOrDefault(model => model.Route == route);
        if (choice is null)
            return;
        await commands.SetModelAsync(session.Id, choice);
        if (session.Messages.Count > 0 || session.HasOlderMessages)
            await notifications.NotifyAsync(new ToastNotification(
                ChangeNoticeTitle,
                ChangeNoticeBody,
                ToastLevel.Info));
        await commands.RememberAsync(choice);
    }

    /// <summary>
    /// Internal, so the notice text can be read outside this class.
    /// </summary>
    internal const string ChangeNoticeTitle = "Model changed";
    internal const string ChangeNoticeBody =
        "Provider state does not carry over when the model or connection changes. The conversation continues as messages.";

    /// <summary>
    /// Selected holds the model key, and Thinking and Tier hold raw values that Render compares
    /// with the ComboBox item Tags.
    /// </summary>
    public sealed record Shown(
        SurfaceScopeContext Scope,
        bool Visible,
        ShownList<ModelOption> Options,
        string Selected,
        string Placeholder,
        bool Locked,
        bool Busy,
        ShownList<LlmReasoningLevel> Levels,
        string Thinking,
        ShownList<LlmServiceTier> Tiers,
        string Tier);
}
