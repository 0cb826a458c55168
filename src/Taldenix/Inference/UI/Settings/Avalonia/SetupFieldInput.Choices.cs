/*
 * Builds and refreshes the editor for a choice field and loads its options through the settings
 * manager. Choice builds the layout once: a ComboBox when the options can't be searched, paged or
 * typed into, and otherwise an AutoCompleteBox with an optional search row and manual-entry box.
 * Both layouts share a card panel, an action row and a status line. RenderChoice pushes the shared
 * choices list, Value, loading flag and issue into those controls on each Render. LoadChoicesAsync
 * fills choices page by page and checks a generation counter and the edit version after each
 * await, so a stale or cancelled request never overwrites a newer one.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.UI.Settings.Avalonia;

public sealed partial class SetupFieldInput
{
    private Control Choice(SetupChoiceField choice)
    {
        var panel = new StackPanel { Spacing = 6 };
        // The search row exists only when search isn't Unsupported; later, RenderChoice decides
        // whether it is visible.
        if (choice.Capabilities.SupportsSearch != InferenceSupport.Unsupported)
        {
            search = new TextBox { PlaceholderText = "Search choices" };
            // Searching reloads with reset, so the result list holds only matches for the query,
            // which LoadChoicesAsync reads from this box.
            var searchButton = InferenceSettingsEditor.Button("Search", "ghost", () => LoadChoicesAsync(true));
            var searchPanel = new DockPanel();
            DockPanel.SetDock(searchButton, Dock.Right); searchPanel.Children.Add(searchButton); searchPanel.Children.Add(search);
            searchPanel.Classes.Add("inference-settings-choice-search"); panel.Children.Add(searchPanel);
        }
        // The fixed ComboBox is used only when all three conditions hold; for example, a field
        // that supports paging but not search still gets the AutoCompleteBox.
        var fixedCatalogue = choice.Capabilities.SupportsSearch == InferenceSupport.Unsupported
            && choice.Capabilities.SupportsPaging == InferenceSupport.Unsupported
            && !choice.AllowsManualEntry;
        // Both list controls use this template, so each option shows its name, install chip, tags,
        // raw value and description.
        var itemTemplate = new FuncDataTemplate<SetupChoice>((option, _) => ChoiceView(option), false);
        if (fixedCatalogue)
        {
            fixedChoices = new ComboBox { ItemTemplate = itemTemplate, HorizontalAlignment = HorizontalAlignment.Stretch };
            // The closed ComboBox shows only the display name, not the full multi-line ChoiceView.
            fixedChoices.SelectionBoxItemTemplate = new FuncDataTemplate<SetupChoice>((option, _) => new TextBlock { Text = option?.DisplayName }, false);
            AutomationProperties.SetName(fixedChoices, choice.Description.DisplayName);
            // The syncing check ignores selections set by RenderChoice, and comparing against
            // Value keeps a reselection of the current option from applying it again.
            fixedChoices.SelectionChanged += (_, _) => { if (!syncing && fixedChoices.SelectedItem is SetupChoice typed && typed.Value != Value && field is SetupChoiceField current) _ = ChooseAsync(current, typed.Value); };
            panel.Children.Add(fixedChoices);
        }
        else
        {
            // With a prefix length of 0 the list can open with empty text, and the ItemSelector
            // puts the option's Value into the box text, so ChooseTyped and the Value comparisons
            // see raw values rather than display names.
            openChoices = new AutoCompleteBox {
        ItemTemplate = itemTemplate,
        MinimumPrefixLength = 0,
                FilterMode = AutoCompleteFilterMode.Custom,
                // The box showing the chosen value lists every choice; typed text filters them.
                ItemFilter = (typed, item) => item is SetupChoice option && (string.IsNullOrEmpty(typed) || typed == Value || ChoiceSearchText(option).Contains(typed, StringComparison.OrdinalIgnoreCase)),
                ItemSelector = (_, item) => item is SetupChoice typed ? typed.Value : string.Empty,
                PlaceholderText = "Choose or search"
            };
            AutomationProperties.SetName(openChoices, choice.Description.DisplayName);
            // The choice is applied after the list has finished its selection: applying it reloads
            // the choices, which must not replace the list's items while it is still selecting.
            openChoices.SelectionChanged += (_, _) => { if (!syncing && openChoices.SelectedItem is SetupChoice typed && typed.Value != Value && field is SetupChoiceField current) Dispatcher.UIThread.Post(() => _ = ChooseAsync(current, typed.Value)); };
            // Losing focus or pressing Enter commits free text, but only for fields that allow
            // manual entry, as ChooseTyped checks. Focus moving into the open drop-down or back to
            // the box's text (as a click on one of the list's items does) is not losing it. Enter
            // is caught in the tunnel phase, before the AutoCompleteBox handles it itself.
            openChoices.LostFocus += (_, _) => { if (!openChoices.IsDropDownOpen && !openChoices.IsKeyboardFocusWithin) ChooseTyped(); };
            openChoices.AddHandler(InputElement.KeyDownEvent, (_, args) => { if (args.Key == Key.Enter) ChooseTyped(); }, RoutingStrategies.Tunnel);
            // A click on the box opens its list, as on a plain drop-down.
            openChoices.AddHandler(InputElement.PointerPressedEvent, (_, _) => openChoices.IsDropDownOpen = true, RoutingStrategies.Tunnel);
            panel.Children.Add(openChoices);
            // The manual box applies on every keystroke through SetChoiceAsync rather than
            // ChooseAsync, so typing here never invokes the chosen callback; RenderChoice shows it
            // only while the option list is empty.
            if (choice.AllowsManualEntry)
            {
                manualChoice = new TextBox();
                AutomationProperties.SetName(manualChoice, choice.Description.DisplayName);
                manualChoice.TextChanged += (_, _) => { if (!syncing && (manualChoice.Text ?? string.Empty) != Value && field is SetupChoiceField current) _ = SetChoiceAsync(current, manualChoice.Text ?? string.Empty); };
                panel.Children.Add(manualChoice);
            }
        }
        // The cards stay hidden until RenderChoice finds that every loaded option has install
        // details.
        packCards = new WrapPanel { ItemSpacing = 12, LineSpacing = 12, IsVisible = false };
        packCards.Classes.Add("inference-model-pack-cards");
        AutomationProperties.SetName(packCards, choice.Description.DisplayName);
        panel.Children.Add(packCards);
        choiceActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        choiceActions.Classes.Add("inference-settings-choice-actions");
        panel.Children.Add(choiceActions);
        // The status line shows either the loading notice or the last choice issue.
        choiceStatus = Text(string.Empty, "inference-settings-status"); panel.Children.Add(choiceStatus);
        return panel;
    }

    /// <summary>
    /// Commits the AutoCompleteBox text as a value; it returns without doing anything while
    /// syncing, when the field is no longer a choice field, or when manual entry isn't allowed.
    /// </summary>
    private void ChooseTyped()
    {
        if (syncing || field is not SetupChoiceField current || !current.AllowsManualEntry) return;
        var typed = openChoices!.Text ?? string.Empty;
        if (typed != Value) _ = ChooseAsync(current, typed);
    }

    /// <summary>
    /// When ShowValue is false, `shown` is empty, so the controls display nothing selected while
    /// Value itself is kept.
    /// </summary>
    private void RenderChoice(SetupChoiceField choice, bool unavailable)
    {
        var shown = choice.ShowValue ? Value : string.Empty;
        // The Count check is needed because All returns true on an empty list, which would switch
        // an empty field to card mode.
        var cards = choices.Count > 0 && choices.All(option => option.Install is not null);
        if (fixedChoices is not null)
        {
            // The list is rebound only when LoadChoicesAsync has replaced it with a new list, so
            // ordinary renders leave the bound items and the open drop-down alone.
            if (!ReferenceEquals(fixedChoices.ItemsSource, choices)) fixedChoices.ItemsSource = choices;
            fixedChoices.SelectedItem = choices.FirstOrDefault(option => option.Value == shown);
            fixedChoices.IsEnabled = !unavailable;
            fixedChoices.IsVisible = !cards;
        }
        // The text is left alone while keyboard focus is inside the box, so a render never
        // overwrites what is being typed; the box hides in card mode and when an empty list allows
        // manual entry, because manualChoice takes its place.
        if (openChoices is not null) { if (!ReferenceEquals(openChoices.ItemsSource, choices)) openChoices.ItemsSource = choices; if (openChoices.Text != shown && !openChoices.IsKeyboardFocusWithin) openChoices.Text = shown; openChoices.IsEnabled = !unavailable; openChoices.IsVisible = !cards && (choices.Count > 0 || !choice.AllowsManualEntry); }
        if (manualChoice is not null) { manualChoice.IsVisible = choices.Count == 0; if (manualChoice.Text != Value) manualChoice.Text = Value; manualChoice.IsEnabled = !unavailable; }
        // The search row (the DockPanel holding the box) shows only while more pages remain or a
        // query is typed; a complete, unfiltered list hides it.
        if (search is not null) { search.IsEnabled = !unavailable; ((Control)search.Parent!).IsVisible = !cards && (continuation is not null || (search.Text?.Length ?? 0) > 0); }
        packCards!.Children.Clear(); packCards.IsVisible = cards;
        // Each card reads Unavailable again when clicked instead of using the render-time flag,
        // and captures its own option from the loop.
        if (cards) foreach (var option in choices) { var card = new ModelPackCard(option, option.Value == shown, () => { if (!Unavailable && option.Value != Value && field is SetupChoiceField current) _ = ChooseAsync(current, option.Value); }) { IsEnabled = !unavailable }; packCards.Children.Add(card); }
        // The action buttons are rebuilt on each render, so their enabled state follows the
        // current loading flag.
        choiceActions!.Children.Clear();
        if (choice.Capabilities.SupportsRefresh != InferenceSupport.Unsupported)
        {
            var refresh = InferenceSettingsEditor.Button("Refresh choices", "ghost", () => LoadChoicesAsync(true));
            refresh.IsEnabled = !loading && !unavailable; choiceActions.Children.Add(refresh);
        }
        // Load more appears only when the last page returned a continuation and the field supports
        // paging.
        if (continuation is not null && choice.Capabilities.SupportsPaging != InferenceSupport.Unsupported)
        {
            var load = InferenceSettingsEditor.Button("Load more", "ghost", LoadMoreAsync);
            load.IsEnabled = !loading && !unavailable; choiceActions.Children.Add(load);
        }
        // The loading notice takes precedence over an issue, and the line is hidden when there is
        // neither.
        var status = loading ? "Loading choices…" : choiceIssue; choiceStatus!.Text = status ?? string.Empty; choiceStatus.IsVisible = status is not null;
    }

    private static StackPanel ChoiceView(SetupChoice? option)
    {
        var panel = new StackPanel { Spacing = 2 };
        // A template may be given a null item; it gets an empty panel.
        if (option is null) return panel;
        var primary = new WrapPanel { ItemSpacing = 8, LineSpacing = 4 };
        primary.Children.Add(new TextBlock { Text = option.DisplayName, VerticalAlignment = VerticalAlignment.Center });
        if (option.Install is { } install) primary.Children.Add(SetupInstallChip.ForChoice(install, "Not downloaded · " + SetupByteSize.Format(install.Size)));
        foreach (var tag in option.Tags) primary.Children.Add(InferenceSettingsEditor.Chip(tag));
        panel.Children.Add(primary);
        // The raw value is shown under the name only when it differs from the display name.
        if (option.DisplayName != option.Value) panel.Children.Add(Text(option.Value, "inference-settings-choice-value"));
        if (!string.IsNullOrWhiteSpace(option.Description)) panel.Children.Add(Text(option.Description!, "inference-settings-help"));
        return panel;
    }

    /// <summary>
    /// Typed filter text matches either the display name or the value; when the two are equal, the
    /// value is used once.
    /// </summary>
    private static string ChoiceSearchText(SetupChoice choice)
        => choice.DisplayName == choice.Value ? choice.Value : choice.DisplayName + " " + choice.Value;

    /// <summary>
    /// Paging continues only when no load is running and the loaded list belongs to the current
    /// edit version; otherwise the continuation would come from an older edit, so nothing happens.
    /// </summary>
    private Task LoadMoreAsync() => !loading && loadedVersion == editVersion ? LoadChoicesAsync(false) : Task.CompletedTask;

    /// <summary>
    /// With reset, the list is rebuilt from the first page; without it, the next page is appended
    /// using the stored continuation.
    /// </summary>
    private async Task LoadChoicesAsync(bool reset)
    {
        // Bumping the generation first makes any running request fail Current(), and cancelling
        // its source stops its pending await.
        var generation = ++choiceGeneration; choiceCancellation?.Cancel();
        // A loadedVersion of -1 blocks LoadMoreAsync until a new page completes.
        if (reset) { choices = []; continuation = null; loadedVersion = -1; }
        // Loading is cleared before the early return because the superseded request's finally no
        // longer matches the generation and won't clear it.
        loading = false;
        if (field is not SetupChoiceField choice || Unavailable || disposed) return;
        // Version, query and continuation are captured before the first await, so later edits
        // can't change the request in flight.
        var version = editVersion;
        var query = search?.Text ?? string.Empty;
        var after = continuation;
        // Linking to lifetime lets Release cancel the request; the source is disposed when the
        // method exits.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        choiceCancellation = source;
        // Cancellation from this request's own source is swallowed silently, and other errors are
        // recorded only while the request is current; finally clears loading only if no newer load
        // has started, drops choiceCancellation only if it is still this source, and posts a
        // Render unless the control is disposed.
        try
        {
            // This first Render shows the loading notice and disables Refresh and Load more.
            loading = true; choiceIssue = null; Render();
            // Authorization is asked only when loading has side effects; a refusal records an
            // issue only if the request is still current.
            if (choice.ChoiceSideEffects != SetupSideEffect.None && !await host.AuthorizeAsync("Load " + choice.Description.DisplayName, choice.ChoiceSideEffects, source.Token)) { if (Current()) choiceIssue = "Choice loading was not authorized."; return; }
            if (!Current()) return;
            // Pages are requested 50 at a time when the field supports paging, and up to 200 in
            // one call when it doesn't.
            var page = await manager.QueryChoicesAsync(settings, choice.Description.Id, new SetupChoiceQuery(query, after, choice.Capabilities.SupportsPaging != InferenceSupport.Unsupported ? 50 : 200), source.Token);
            if (!Current()) return;
            if (page.State is SetupChoiceState.Completed) {
                // Pages are appended and deduplicated by Value, keeping the first occurrence: [a,
                // b] plus [b, c] gives [a, b, c]. Building a new list is what makes RenderChoice
                // rebind.
                choices = choices.Concat(page.Choices).DistinctBy(item => item.Value).ToList();
                continuation = page.Continuation; loadedVersion = version;
                // A bounded provider that still returns a continuation keeps what it sent but gets
                // flagged.
                if (page.Continuation is not null && choice.Capabilities.SupportsPaging == InferenceSupport.Unsupported) choiceIssue = "The provider returned an incomplete bounded list.";
            } else choiceIssue = page.Issues is { Count: > 0 } found ? found[0].Message : page.State.ToString();
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested) { }
        catch (Exception error) when (Current()) { choiceIssue = "Choices could not be loaded (" + error.GetType().Name + "): " + error.Message; }
        finally { if (generation == choiceGeneration) loading = false; if (ReferenceEquals(choiceCancellation, source)) choiceCancellation = null; if (!disposed) Dispatcher.UIThread.Post(Render); }
        // A request is current only while the control is alive, its source isn't cancelled, no
        // newer load has started and the edit version hasn't changed.
        bool Current() => !disposed && !source.IsCancellationRequested && generation == choiceGeneration && version == editVersion;
    }
}
