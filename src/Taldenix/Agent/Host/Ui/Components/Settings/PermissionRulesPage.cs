/*
 * Lists every blocked-action rule with edit and remove buttons plus an add button, and sends each
 * change through ISessionCommands.ChangeDeniedActionAsync. ReadAsync fetches the rules, and Render
 * rebuilds an Id-to-rule lookup before updating the keyed rows. Row buttons read from that lookup,
 * so they act on the latest rule. If a change is not applied, its message is stored as the
 * problem, and the Refresh that follows shows it under the list.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

public sealed class PermissionRulesPage : Watching<PermissionRulesPage.Shown> {
    readonly ShellContext shell;
    readonly TextBlock empty = Forms.Text("No blocked actions.", "paths-none");
    readonly StackPanel list = Forms.Stack(4);
    readonly TextBlock problemLine = Forms.Text(string.Empty, "error");
    readonly KeyedViews<string, PersonalDenyRule, Border> rows;
    /// <summary>
    /// Maps each Id to its latest rule and is refilled on every Render. Row buttons are built once
    /// per Id and look up the current rule and hash here, not the rule captured when the row was
    /// created.
    /// </summary>
    readonly Dictionary<string, PersonalDenyRule> current = [];
    /// <summary>
    /// Holds the message from the last change that was not applied, and becomes null after an
    /// applied change. It keeps showing across refreshes until the next change.
    /// </summary>
    string? problem;
    /// <summary>
    /// Holds the last rules read, so a read made while sessions are unavailable still shows them.
    /// </summary>
    ShownList<PersonalDenyRule> rules = ShownList<PersonalDenyRule>.Empty;

    public PermissionRulesPage(ShellContext shell) {
        this.shell = shell;
        rows = new KeyedViews<string, PersonalDenyRule, Border>(
            rule => rule.Id, CreateRow,
            (row, rule) => ((TextBlock)row.Tag!).Text = Description(rule.Rule));
        var add = Forms.Button("Add blocked action", "secondary", () => EditAsync(null));
        add.HorizontalAlignment = HorizontalAlignment.Left;
        Content = Forms.Stack(9,
            Forms.Text(
                "These rules can block an action but cannot grant access. Folder access is configured per session.",
                "note"),
            Forms.Stack(4, empty, list),
            problemLine,
            add).Class("settings-form");
    }

    ISessionsView Sessions => shell.Get<ISessionsView>();
    protected override IEnumerable<UiChangeSubscription> Owners => [new(Sessions.NavigationChanges.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken) {
        if (Sessions.IsAvailable) {
            var live = await shell.Get<ISessionCommands>().GetDeniedActionsAsync(cancellationToken);
            rules = new ShownList<PersonalDenyRule>(live);
        }
        return new Shown(rules, problem);
    }

    protected override void Render(Shown previous, Shown current) {
        // The lookup is refilled before rows.Apply. That way every Id in the listed rows resolves
        // here when a button is clicked.
        this.current.Clear();
        foreach (var rule in current.Rules)
            this.current[rule.Id] = rule;
        empty.IsVisible = current.Rules.Count == 0;
        rows.Apply(list.Children, current.Rules);
        problemLine.Text = current.Problem;
        problemLine.IsVisible = current.Problem is not null;
    }

    Border CreateRow(PersonalDenyRule rule) {
        var id = rule.Id;
        var edit = Forms.Button("✎", "ghost", () => EditAsync(current[id]), ButtonSize.Small);
        ToolTip.SetTip(edit, "Edit blocked action");
        AutomationProperties.SetName(edit, "Edit blocked action");
        // Removing sends a null rule with the hash from the most recent Render as the expected
        // hash.
        var remove = Forms.Button("×", "ghost", () => ChangeAsync(id, null, current[id].Hash), ButtonSize.Small);
        ToolTip.SetTip(remove, "Remove blocked action");
        AutomationProperties.SetName(remove, "Remove blocked action");
        var text = Forms.Text(Description(rule.Rule), "path", "provider");
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(new Badge("block", BadgeVariant.Error));
        Grid.SetColumn(text, 1);
        Grid.SetColumn(edit, 2);
        Grid.SetColumn(remove, 3);
        grid.Children.AddRange([text, edit, remove]);
        return new Border { Child = grid, Tag = text }.Class("list-row");
    }

    /// <summary>
    /// A null original means a new rule is being added, so the id and hash are passed as null. If
    /// the editor returns null, nothing is changed.
    /// </summary>
    async Task EditAsync(PersonalDenyRule? original) {
        var rule = await DenyRuleEditor.AskAsync(shell.Get<ModalLayer>(), original?.Rule);
        if (rule is not null)
            await ChangeAsync(original?.Id, rule, original?.Hash);
    }

    async Task ChangeAsync(string? id, DenyRule? rule, string? expectedHash) {
        var result = await shell.Get<ISessionCommands>().ChangeDeniedActionAsync(id, rule, expectedHash);
        // Any status other than Applied keeps result.Message as the problem. Refresh then re-reads
        // the rules and renders that message.
        problem = result.Status == Taldenix.Agent.Sdk.StructuredChangeStatus.Applied ? null : result.Message;
        Refresh();
    }

    internal static string Description(DenyRule rule) {
        var scope = rule.Effect switch {
            Taldenix.Agent.Sdk.ToolEffect.Read => "Read files",
            Taldenix.Agent.Sdk.ToolEffect.Write => "Change files",
            Taldenix.Agent.Sdk.ToolEffect.Executes => "Run commands",
            _ => "Any action"
        };
        // For example, Effect Write with Match "*.env" gives "Change files matching *.env", and a
        // null or empty Match gives just "Change files". Effects other than the three listed read
        // "Any action".
        return string.IsNullOrEmpty(rule.Match) ? scope : $"{scope} matching {rule.Match}";
    }

    public sealed record Shown(ShownList<PersonalDenyRule> Rules, string? Problem);
}
