/*
 * Shows a short summary of the user's blocked actions in settings. It lists up to three rules as
 * badge rows, adds a note counting the rest, and has a Manage button that opens the full
 * PermissionRulesPage in a sheet. ReadAsync fetches the denied actions when sessions are
 * available, and Render turns that snapshot into rows. Closing the sheet calls Refresh so that
 * edits made there appear here.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

public sealed class BlockedActionsGroup : Watching<BlockedActionsGroup.Shown> {
    /// <summary>
    /// This caps the rows shown. With 5 rules, Render shows 3 rows plus "and 2 more".
    /// </summary>
    const int Listed = 3;

    readonly ShellContext shell;
    readonly TextBlock empty = Forms.Text("No blocked actions.", "paths-none");
    readonly StackPanel list = Forms.Stack(6);
    readonly TextBlock more = Forms.Text(string.Empty, "settings-note");
    /// <summary>
    /// Rows are keyed by rule Id. The update delegate rewrites only the description TextBlock kept
    /// in the row's Tag, so an existing row is reused when a rule's text changes.
    /// </summary>
    readonly KeyedViews<string, PersonalDenyRule, Border> rows;
    /// <summary>
    /// Holds the last rules read, so ReadAsync can still return them while sessions are
    /// unavailable.
    /// </summary>
    ShownList<PersonalDenyRule> rules = ShownList<PersonalDenyRule>.Empty;

    public BlockedActionsGroup(ShellContext shell) {
        this.shell = shell;
        rows = new KeyedViews<string, PersonalDenyRule, Border>(
            rule => rule.Id, CreateRow,
            (row, rule) => ((TextBlock)row.Tag!).Text = PermissionRulesPage.Description(rule.Rule));
        var heading = Forms.Heading("Blocked actions", 3);
        heading.Name = CoreLayout.Anchor("Blocked actions");
        var button = Forms.Button("Manage", "secondary", () => {
            // The Dismissed callback re-reads the rules so that changes made in the sheet show up
            // in this summary.
            new Sheet(shell.Get<ModalLayer>(), "Blocked actions", new PermissionRulesPage(shell), null, null, null,
                "sheet", "permission-rules") { Dismissed = () => { Refresh(); return Task.CompletedTask; } }.Show();
        });
        button.HorizontalAlignment = HorizontalAlignment.Left;
        Content = Forms.Stack(6, heading,
            Forms.Text("Rules can block actions, never grant them.", "note"),
            empty, list, more, button).Class("settings-form");
    }

    ISessionsView Sessions => shell.Get<ISessionsView>();
    protected override IEnumerable<UiChangeSubscription> Owners => [new(Sessions.NavigationChanges.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken) {
        // When no sessions view is available, the previous list is reused instead of being
        // cleared.
        if (Sessions.IsAvailable) {
            var live = await shell.Get<ISessionCommands>().GetDeniedActionsAsync(cancellationToken);
            rules = new ShownList<PersonalDenyRule>(live);
        }
        return new Shown(rules);
    }

    protected override void Render(Shown previous, Shown current) {
        empty.IsVisible = current.Rules.Count == 0;
        rows.Apply(list.Children, current.Rules.Take(Listed).ToList());
        // The text is set for every count, but it is shown only when there are more than Listed
        // rules.
        more.Text = $"and {current.Rules.Count - Listed} more";
        more.IsVisible = current.Rules.Count > Listed;
    }

    static Border CreateRow(PersonalDenyRule rule) {
        var text = Forms.Text(PermissionRulesPage.Description(rule.Rule), "path", "provider");
        var row = Forms.ListRow(new Badge("block", BadgeVariant.Error), text);
        // The Tag holds the TextBlock that the rows update delegate casts and rewrites.
        row.Tag = text;
        return row;
    }

    public sealed record Shown(ShownList<PersonalDenyRule> Rules);
}
