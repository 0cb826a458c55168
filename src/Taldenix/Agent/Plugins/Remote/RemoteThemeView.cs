// The owner's theme for one Harness: the list on that Harness with its current
// theme marked, change it by key, edit its typography, delete the imported
// themes, and import one through a picked file.
namespace Taldenix.Agent.Plugins.Remote;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

/// <summary>One Harness's theme, kept on that Harness.</summary>
internal sealed class RemoteThemeView : RemoteOwnerView
{
    /// <summary>Initialise a view of one Harness's themes.</summary>
    /// <param name="services">The remote plugin's services.</param>
    /// <param name="ui">The plugin's UI.</param>
    public RemoteThemeView(RemoteServices services, IPluginUi ui)
        : base(services, ui)
    {
    }

    /// <summary>Read the themes and the current one, and build the body.</summary>
    protected override async Task LoadAsync()
    {
        // A null result means the request failed, so the current body is left in place.
        RemoteThemes current = await this.RequestAsync<RemoteThemes>("theme.read",
            RemoteEmpty.Value, "themes").ConfigureAwait(true);
        if (current is null)
            return;

        this.Body.Children.Clear();
        // Choosing an entry sends theme.use at once; the task is not awaited, so the select
        // handler returns straight away.
        this.Body.Children.Add(RemoteLayout.Field("Theme", Forms.Select(
            current.Themes.Select(static theme => (theme.Key, theme.DisplayName)).ToList(),
            current.CurrentKey, key => _ = this.ChangeAsync("theme.use", new RemoteThemeKey(key)))));

        // Only themes from a user file get a Delete row; built-in themes can be chosen but not
        // removed.
        foreach (RemoteTheme theme in current.Themes.Where(static theme => theme.UserFile))
        {
            StackPanel description = RemoteLayout.Lines(theme.DisplayName);
            this.Body.Children.Add(RemoteLayout.ListItem(PanelParts.FlatRow(description,
                PanelParts.RowButton("Delete", () => this.DeleteAsync(theme))), description));
        }

        this.Body.Children.Add(RemoteLayout.Buttons(
            PanelParts.TextButton("Import theme…", "secondary", this.ImportAsync)));
    }

    /// <summary>Delete an imported theme, after the user agrees.</summary>
    /// <param name="theme">The theme.</param>
    private async Task DeleteAsync(RemoteTheme theme)
    {
        bool yes = await this.Ui.ConfirmAsync(new ConfirmationRequest(
            "Delete theme", "Delete " + theme.DisplayName + " from that Harness?",
            "Delete", true)).ConfigureAwait(true);
        if (!yes)
            return;

        RemoteThemeChange change = await this.RequestAsync<RemoteThemeChange>("theme.delete",
            new RemoteThemeKey(theme.Key), "theme").ConfigureAwait(true);
        if (change is null)
            return;

        // The list is read again even when the change holds an error, so the view shows what the
        // other Harness really has.
        await this.LoadAsync().ConfigureAwait(true);
        if (change.Error is not null)
            this.Say(change.Error);
    }

    /// <summary>Pick a theme file here, hand it over, and import it over there.</summary>
    private async Task ImportAsync()
    {
        // The file is picked and uploaded here first; the import only names the uploaded file by
        // its id.
        Guid? source = await RemoteFilePick.UploadAsync(this, this.Control, "Import a theme",
            this.Say).ConfigureAwait(true);
        // A null id means the pick was cancelled or the upload failed, so nothing is imported.
        if (source is not { } file)
            return;

        RemoteThemeChange change = await this.RequestAsync<RemoteThemeChange>(
            "theme.import", new RemoteImport(file), "theme").ConfigureAwait(true);
        if (change is null)
            return;

        // After the reload, an error is shown first; the toast appears only when a theme came
        // back.
        await this.LoadAsync().ConfigureAwait(true);
        if (change.Error is not null)
            this.Say(change.Error);
        else if (change.Theme is not null)
            this.Services.Toast(change.Theme.DisplayName + " is imported.");
    }
}

/// <summary>The typography of one Harness's theme, edited here.</summary>
internal sealed class RemoteTypographyView : RemoteOwnerView
{
    /// <summary>
    /// The typography text given at construction; reloading shows this again, not the last text
    /// that was saved.
    /// </summary>
    private readonly string json;

    /// <summary>Initialise a view of one Harness's typography.</summary>
    /// <param name="services">The remote plugin's services.</param>
    /// <param name="ui">The plugin's UI.</param>
    /// <param name="current">The current typography, as JSON.</param>
    public RemoteTypographyView(RemoteServices services, IPluginUi ui, string current)
        : base(services, ui) => this.json = current;

    /// <summary>Build the body: the JSON and its save.</summary>
    protected override Task LoadAsync()
    {
        this.Body.Children.Clear();
        TextBox document = new()
        {
            Text = this.json, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 100, FontFamily = new FontFamily("monospace"),
            Classes = { "panel-text" },
        };
        AutomationProperties.SetName(document, "Typography");
        this.Body.Children.Add(document);
        this.Body.Children.Add(RemoteLayout.Buttons(PanelParts.TextButton("Save typography", "secondary",
            async () =>
            {
                // The text is sent as it stands and not parsed here; an empty box is sent as "{}".
                if (await this.RequestAsync<RemoteEmpty>("theme.typography",
                        new RemoteTypography(document.Text ?? "{}"), "ok").ConfigureAwait(true) is not null)
                    this.Services.Toast("The typography is saved.");
            })));
        return Task.CompletedTask;
    }
}

/// <summary>The embedding engine of one Harness, chosen here.</summary>
internal sealed class RemoteEmbeddingView : RemoteOwnerView
{
    /// <summary>Initialise a view of one Harness's embedding engine.</summary>
    /// <param name="services">The remote plugin's services.</param>
    /// <param name="ui">The plugin's UI.</param>
    public RemoteEmbeddingView(RemoteServices services, IPluginUi ui)
        : base(services, ui)
    {
    }

    /// <summary>Read the engines and build the body.</summary>
    protected override async Task LoadAsync()
    {
        RemoteEmbedding current = await this.RequestAsync<RemoteEmbedding>("embedding.read",
            RemoteEmpty.Value, "embedding").ConfigureAwait(true);
        if (current is null)
            return;

        this.Body.Children.Clear();
        // When no engine is marked chosen, the empty key selects the "None" entry.
        string chosen = current.Engines.FirstOrDefault(static engine => engine.Chosen)?.ConnectionId ?? string.Empty;
        // The empty key stands for no engine; it is placed first so "None" is always offered.
        List<(string, string)> engines = [(string.Empty, "None")];
        engines.AddRange(current.Engines.Select(static engine => (engine.ConnectionId, engine.DisplayName)));
        this.Body.Children.Add(RemoteLayout.Field("Embedding engine", Forms.Select(engines, chosen,
            key => _ = this.ChangeAsync("embedding.set",
                new RemoteEmbeddingSet(key.Length == 0 ? null : key)))));
    }
}

/// <summary>The blocked actions of one Harness, changed there.</summary>
internal sealed class RemoteRulesView : RemoteOwnerView
{
    /// <summary>
    /// The editor for a new rule, kept across reloads so a half-typed rule survives a refresh of
    /// the list.
    /// </summary>
    private DockPanel? adding;

    /// <summary>
    /// The empty key means the rule blocks every kind of effect.
    /// </summary>
    private static readonly (string Key, string Label)[] Effects =
    [
        (string.Empty, "Every kind"), ("ReadOnly", "Reads"),
        ("Writes", "Writes"), ("Executes", "Executes"),
    ];

    /// <summary>Initialise a view of one Harness's blocked actions.</summary>
    /// <param name="services">The remote plugin's services.</param>
    /// <param name="ui">The plugin's UI.</param>
    public RemoteRulesView(RemoteServices services, IPluginUi ui)
        : base(services, ui)
    {
    }

    /// <summary>Read the rules and build the body.</summary>
    protected override async Task LoadAsync()
    {
        RemoteRules current = await this.RequestAsync<RemoteRules>("rules.read",
            RemoteEmpty.Value, "rules").ConfigureAwait(true);
        if (current is null)
            return;

        this.Body.Children.Clear();
        // While a new rule is being added, its editor takes the place of the Add button, so only
        // one new rule is open at a time.
        if (this.adding is not null)
            this.Body.Children.Add(this.adding);
        else
            this.Body.Children.Add(RemoteLayout.Buttons(PanelParts.TextButton("Add", "secondary", () =>
            {
                // The editor is stored before the reload so the reload shows it.
                this.adding = this.Editor(null);
                return this.LoadAsync();
            })));

        foreach (RemoteBlockedAction rule in current.Rules)
            this.Body.Children.Add(this.Editor(rule));

        if (current.Rules.Count == 0)
            this.Body.Children.Add(PanelParts.Note("No action is blocked."));
    }

    /// <summary>Build one editor row, for a new rule or an existing one.</summary>
    /// <param name="rule">The rule, or <c>null</c> for a new one.</param>
    private DockPanel Editor(RemoteBlockedAction? rule)
    {
        // A captured local that the select writes back to, so Save and the discard guard read the
        // latest choice.
        string effect = rule?.Rule.Effect ?? string.Empty;
        ComboBox blocks = Forms.Select(Effects, effect, chosen => effect = chosen);
        TextBox match = new() { Text = rule?.Rule.Match, PlaceholderText = "Every path or command", Classes = { "panel-search" } };
        AutomationProperties.SetName(match, "Match");

        List<Control> buttons =
        [
            PanelParts.RowButton(rule is null ? "Add" : "Save", () => this.SaveAsync(rule,
                new RemoteBlockedRule(effect.Length == 0 ? null : effect,
                    string.IsNullOrWhiteSpace(match.Text) ? null : match.Text))),
        ];
        if (rule is not null)
            buttons.Add(PanelParts.RowButton("Remove", () => this.RemoveAsync(rule)));
        else
        {
            RemoteDiscardGuard guard = new(this.Ui, "blocked action",
                () => !string.IsNullOrWhiteSpace(match.Text) || effect.Length > 0);
            buttons.Add(PanelParts.RowButton("Cancel", async () =>
            {
                if (!await guard.ConfirmDiscardAsync().ConfigureAwait(true))
                    return;

                this.adding = null;
                await this.LoadAsync().ConfigureAwait(true);
            }));
        }

        return PanelParts.FlatRow(Forms.Stack(0,
            RemoteLayout.Nested(RemoteLayout.Field("Blocks", blocks)),
            RemoteLayout.Nested(RemoteLayout.Field("Match", match))), [.. buttons]);
    }

    /// <summary>Remove a rule, after the user agrees.</summary>
    /// <param name="rule">The rule.</param>
    private async Task RemoveAsync(RemoteBlockedAction rule)
    {
        bool yes = await this.Ui.ConfirmAsync(new ConfirmationRequest(
            "Remove blocked action", "Remove this blocked action from that Harness?",
            "Remove", true)).ConfigureAwait(true);
        if (yes)
            await this.SaveAsync(rule, null).ConfigureAwait(true);
    }

    /// <summary>Add, change, or remove a rule, then read the list again.</summary>
    /// <param name="rule">The existing rule, or <c>null</c> to add one.</param>
    /// <param name="changed">The rule, or <c>null</c> to remove it.</param>
    private async Task SaveAsync(RemoteBlockedAction? rule, RemoteBlockedRule? changed)
    {
        RemoteRuleSaved saved = await this.RequestAsync<RemoteRuleSaved>("rules.change",
            new RemoteRuleChange(rule?.Id, changed, rule?.Hash), "rule").ConfigureAwait(true);
        if (saved is null)
            return;

        // Only a newly added rule closes the open editor; saving an existing one leaves a pending
        // new rule open.
        if (rule is null)
            this.adding = null;

        this.Services.Toast(changed is null ? "The blocked action is removed." : "The blocked action is saved.");
        await this.LoadAsync().ConfigureAwait(true);
    }
}
