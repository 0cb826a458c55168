/*
 * Builds the chat footer as a control that reads the selected session's state into an immutable
 * Shown record and then applies it to controls created once in the constructor. The Owners list
 * subscribes to session navigation, session commands and the bottom dock layout. ReadAsync also
 * points the quota display at the account of the session's route, preferring the runtime model's
 * route over the configured model's. Render fills the three counters, the token tooltip and the
 * context meter, and sets the enabled and pressed state of the action buttons.
 */
using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Inference;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// The chat's operational footer: the session's plugin-reported statistics, its context-window
/// meter, a short indexing line while plugins are working, and the session actions that have no
/// better home - export, compact, and the bottom-panel toggle. The meter consumes
/// <see cref="ContextUsageSnapshot"/> exactly as reported; an unreported window hides the
/// meter rather than showing a rough estimate.
/// </summary>
public sealed class StatusBar : Watching<StatusBar.Shown>
{
    private readonly ISessionsView sessions;
    private readonly SessionCommands commands;
    private readonly BottomDockLayout bottom;
    /// <summary>
    /// Each counter pairs its panel, which carries the tooltip and accessible name, with the text
    /// block that shows the short value.
    /// </summary>
    private readonly (StackPanel Root, TextBlock Value) messages;
    private readonly (StackPanel Root, TextBlock Value) tools;
    private readonly (StackPanel Root, TextBlock Value) tokens;
    private readonly AccountQuota quota;
    private readonly Button export;
    private readonly Button compact;
    private readonly ProgressBar meter;
    private readonly Button panel;
    /// <summary>
    /// Created without content and placed first in the actions row, ahead of the buttons.
    /// </summary>
    private readonly CompositionTarget indexing;
    /// <summary>
    /// Wraps the whole bar; Render replaces its Scope on every pass.
    /// </summary>
    private readonly CompositionTarget target;

    /// <summary>Creates a status bar bound to the shell's sessions, commands, and layout.</summary>
    public StatusBar(
        ISessionsView sessions,
        SessionCommands commands,
        BottomDockLayout bottom,
        AccountQuota quota)
    {
        this.sessions = sessions;
        this.commands = commands;
        this.bottom = bottom;
        this.quota = quota;
        messages = Count(AppIcons.Envelope);
        tools = Count(AppIcons.Hammer);
        tokens = Count(AppIcons.Coin);
        indexing = new CompositionTarget { TargetName = "status-indexing" };
        tokens.Root.Classes.Add("statusbar-tokens");
        export = Icon(AppIcons.Share, "Export conversation", "Save this conversation as markdown", commands.ExportAsync);
        compact = Icon(AppIcons.Compact, "Compact conversation", "Summarise the conversation to free context", commands.CompactAsync);
        // The empty tip makes Icon skip its tooltip, because Render sets this button's tooltip
        // according to whether a bottom panel is available.
        panel = Icon(AppIcons.BottomPanel, "Bottom panel", string.Empty, bottom.ToggleAsync);
        // The 0 to 100 range matches the whole-number percentages that Meter returns.
        meter = new ProgressBar { Minimum = 0, Maximum = 100, Width = 90, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        meter.Classes.Add("meter");
        AutomationProperties.SetName(meter, "Context used");
        StackPanel stats = new() { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        stats.Classes.Add("statusbar-stats");
        stats.Children.Add(messages.Root);
        stats.Children.Add(tools.Root);
        stats.Children.Add(tokens.Root);
        stats.Children.Add(quota);
        // Render hides and tooltips this border through meter.Parent, so the meter must stay a
        // direct child of a Control.
        Border meterFrame = new() { Child = meter, VerticalAlignment = VerticalAlignment.Center };
        meterFrame.Classes.Add("statusbar-meter");
        stats.Children.Add(meterFrame);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        indexing.Classes.Add("statusbar-indexing");
        actions.Children.Add(indexing);
        actions.Children.Add(export);
        actions.Children.Add(compact);
        actions.Children.Add(panel);
        DockPanel layout = new();
        // Actions are docked right and added before stats, so stats, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        layout.Children.Add(actions);
        layout.Children.Add(stats);
        Border bar = new() { Child = layout };
        bar.Classes.Add("statusbar");
        AutomationProperties.SetName(bar, "Session status");
        target = new CompositionTarget { TargetName = "status-bar", Content = bar };
        Content = target;
    }

    /// <summary>Initializes the bottom panel, whose plugin set the footer reflects.</summary>
    protected override Task InitializeAsync(CancellationToken cancellationToken)
        => bottom.InitializeAsync(cancellationToken);

    /// <inheritdoc />
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new(sessions.NavigationChanges.SubscribeChangesAsync),
        new(commands.SubscribeChangesAsync),
        new(bottom.SubscribeChangesAsync),
    ];

    /// <summary>
    /// With no selection, or a selected id with no row, the snapshot is null: stats fall back to
    /// Unavailable, Turn is null and the quota connection becomes null.
    /// </summary>
    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        SessionsNavigation navigation = sessions.Navigation;
        SessionSnapshot? snapshot =
            navigation.SelectedSessionId is Guid id ? navigation.Row(id)?.Snapshot : null;
        // The quota reads whichever account the session's route is on.
        quota.ConnectionId = snapshot?.Runtime?.Model.Route.ConnectionId ?? snapshot?.Model?.Route.ConnectionId;
        // Turn is built only when a runtime exists; a runtime whose usage is null still yields the
        // "usage unknown" sentence.
        return Task.FromResult(new Shown(
            ShellScope.Selected(sessions),
            snapshot?.Statistics ?? SessionStatisticsSnapshot.Unavailable,
            snapshot?.Runtime is { } runtime ? TurnUsage(runtime.Usage) : null,
            commands.CanExport,
            commands.CanCompact,
            bottom.Available,
            bottom.Visible));
    }

    /// <inheritdoc />
    protected override void Render(Shown? previous, Shown current)
    {
        SessionStatisticsSnapshot stats = current.Stats;
        target.Scope = current.Scope;
        // The bar shows the abbreviated count, while the tooltip and accessible name use full
        // grouped digits, for example 12345 becoming "12,345 messages" under an en-US culture.
        Show(messages, StatusFormat.Abbreviate(stats.TotalMessages), $"{stats.TotalMessages:N0} messages");
        Show(tools, StatusFormat.Abbreviate(stats.ToolCalls), $"{stats.ToolCalls:N0} tool calls");
        Show(tokens, StatusFormat.Tokens(stats.Tokens), StatusFormat.TokensLead(stats.Tokens));
        ToolTip.SetTip(tokens.Root, TokenDetails(stats, current.Turn));
        export.IsEnabled = current.CanExport;
        compact.IsEnabled = current.CanCompact;
        // Updating with UsedPercent 42.5 gives 42, because Math.Round rounds halves to even.
        // Updating with no percent gives 0 and the meter stays visible. Ready or Stale without a
        // percent, and any other state, give null.
        int? percent = Meter(stats.Context);
        ((Control)meter.Parent!).IsVisible = percent is not null;
        meter.Value = percent ?? 0;
        meter.Classes.Set("updating", stats.Context.State == ContextReadingState.Updating);
        ToolTip.SetTip((Control)meter.Parent!, StatusFormat.ContextTooltip(stats.Context));
        panel.IsEnabled = current.BottomAvailable;
        // The pressed class mirrors whether the panel is currently visible, not whether it can be
        // toggled.
        panel.Classes.Set("pressed", current.BottomVisible);
        ToolTip.SetTip(panel, current.BottomAvailable
            ? "Show or hide the bottom panel"
            : "No plugin provides a bottom panel");
    }

    /// <summary>
    /// For input 1200, output 300, total 1500 and all detail counts null, this gives "Latest turn:
    /// 1,200 input, 300 output, 1,500 total tokens; of these, cached input unknown, cache write
    /// unknown, reasoning unknown." under an en-US culture.
    /// </summary>
    internal static string TurnUsage(LlmUsage? usage)
        => usage is null
            ? "Latest turn: usage unknown."
            : $"Latest turn: {CountOf(usage.InputTokens)} input, {CountOf(usage.OutputTokens)} output, " +
              $"{CountOf(usage.TotalTokens)} total tokens; of these, " +
              Parts(usage.CachedInputTokens, usage.CacheWriteInputTokens, usage.ReasoningOutputTokens);

    /// <summary>
    /// The breakdown is added only when coverage is Complete and a total exists. The leading space
    /// lets it follow the preceding sentence directly.
    /// </summary>
    internal static string SessionParts(TokenUsageSummary tokens) =>
        tokens.Coverage != UsageCoverage.Complete || tokens.TotalTokens is null
            ? string.Empty
            : " Of the session total: " +
              Parts(tokens.CachedInputTokens, tokens.CacheWriteInputTokens, tokens.ReasoningOutputTokens);

    // The meter is the context's one reported number, as a whole percentage. Unavailable and
    // invalid readings give no fill - a number is never estimated from another signal.
    internal static int? Meter(ContextUsageSnapshot context) =>
        context.State switch
        {
            ContextReadingState.Updating => (int)Math.Round(context.UsedPercent ?? 0),
            ContextReadingState.Ready or ContextReadingState.Stale when context.UsedPercent is double used
                => (int)Math.Round(used),
            _ => null,
        };

    /// <summary>
    /// Unmeasured history is checked first, so its sentence wins even when coverage is Complete.
    /// The session breakdown and the latest-turn sentence are then appended in that order.
    /// </summary>
    private static string TokenDetails(SessionStatisticsSnapshot stats, string? turn)
        => StatusFormat.TokensLead(stats.Tokens) + " " +
           (stats.Tokens.HasUnmeasuredHistory
                ? "Session total is incomplete: earlier history has no usage measurements."
                : stats.Tokens.Coverage == UsageCoverage.Complete
                    ? "Reported tokens incurred by this session, including compaction."
                    : "Some requests have no final usage measurement. The displayed subtotal includes measured requests only.") +
           SessionParts(stats.Tokens) + (turn is null ? string.Empty : " " + turn);

    /// <summary>
    /// Always lists all three parts, with "unknown" for any that are missing.
    /// </summary>
    private static string Parts(long? cachedInput, long? cacheWriteInput, long? reasoning)
        => $"cached input {CountOf(cachedInput)}, cache write {CountOf(cacheWriteInput)}, reasoning {CountOf(reasoning)}.";

    /// <summary>
    /// Groups digits by the current culture, and maps null to "unknown" instead of zero so missing
    /// data is never shown as a measurement.
    /// </summary>
    private static string CountOf(long? value) => value?.ToString("N0", CultureInfo.CurrentCulture) ?? "unknown";

    /// <summary>
    /// Creates a 13 pixel icon beside an empty text block; Show fills the text later.
    /// </summary>
    private static (StackPanel Root, TextBlock Value) Count(IconSource icon)
    {
        TextBlock text = new() { VerticalAlignment = VerticalAlignment.Center };
        StackPanel root = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        root.Classes.Add("statusbar-count");
        root.Children.Add(new Icon { Source = icon, Width = 13, Height = 13 });
        root.Children.Add(text);
        return (root, text);
    }

    /// <summary>
    /// The same detail string serves as both tooltip and accessible name, so screen readers hear
    /// the full count rather than the abbreviation.
    /// </summary>
    private static void Show((StackPanel Root, TextBlock Value) count, string value, string detail)
    {
        count.Value.Text = value;
        ToolTip.SetTip(count.Root, detail);
        AutomationProperties.SetName(count.Root, detail);
    }

    /// <summary>
    /// The button's content is replaced by the icon, so the name also has to be set as the
    /// automation name for the button to keep an accessible label.
    /// </summary>
    private static Button Icon(IconSource icon, string name, string tip, Func<Task> click)
    {
        Button button = Forms.Button(name, "ghost", click, ButtonSize.Small, true);
        button.Content = new Icon { Source = icon, Width = 14, Height = 14 };
        button.Classes.Add("statusbar-icon");
        if (tip.Length > 0) ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>One computed footer state.</summary>
    public sealed record Shown(
        SurfaceScopeContext Scope,
        SessionStatisticsSnapshot Stats,
        string? Turn,
        bool CanExport,
        bool CanCompact,
        bool BottomAvailable,
        bool BottomVisible);
}
