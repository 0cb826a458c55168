/*
 * Builds the remote Plugins and Core roles pages from a catalog fetched from the Harness, and
 * turns each user choice into a request back to it. LoadAsync requests "plugins.read" and rebuilds
 * Body with one collapsible section per plugin family, one row per candidate and one row per core
 * role. Version selection, fallback toggles, retry, removal, forget, role switches and clearing
 * the log all go out on "plugins.act" as a RemotePluginAct from Act, with only the fields that
 * action needs set. Select boxes use Key strings or the Bundled sentinel as values, and the
 * handlers map those values back to candidates of the same family or role. Switching and importing
 * call LoadAsync themselves once the Harness answers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// The Plugins and Core roles pages: installed plugins and which one runs.  Switching,
/// version selection and removal are requests sent to that Harness.
/// </summary>
internal sealed class RemotePluginsView(RemoteServices services, IPluginUi ui) : RemoteOwnerView(services, ui)
{
    /// <summary>
    /// Sentinel select value for the bundled entry, also sent as the removal's replacement kind; it
    /// cannot match a Key, because every Key contains a "|".
    /// </summary>
    private const string Bundled = "bundled";

    protected override async Task LoadAsync()
    {
        // When no catalog comes back, the method returns before clearing, so the rows already
        // shown stay in place.
        var catalog = await RequestAsync<RemotePluginCatalog>(
            "plugins.read", RemoteEmpty.Value, "plugins").ConfigureAwait(true);
        if (catalog is null) return;
        Body.Children.Clear();
        // A recovery problem is said once above the list, not once per row.
        if (catalog.RecoveryProblem is { } problem) Body.Children.Add(PanelParts.Status(problem));
        foreach (var family in catalog.Families) Body.Children.Add(Family(family));
        // The "Core roles" heading is added only when at least one role exists.
        if (catalog.Roles.Count > 0) Body.Children.Add(RemoteLayout.Section("Core roles"));
        foreach (var role in catalog.Roles) Body.Children.Add(Role(role));
        Body.Children.Add(RemoteLayout.Buttons(
            PanelParts.TextButton("Import plugin…", "secondary", () => ImportAsync()),
            PanelParts.TextButton("Clear load log", "secondary",
                () => ChangeAsync("plugins.act", Act("clearlog")))));
    }

    private Expander Family(RemotePluginFamily family)
    {
        var body = Forms.Stack(0);
        // For example, a running family whose running candidate has version 2.0 reads "running
        // 2.0"; a stopped one shows its disabled reason, or "off" when none is given.
        var state = family.Running ? "running " + family.RunningCandidate?.Version : family.DisabledReason ?? "off";
        body.Children.Add(PanelParts.Status(
            family.Kind + " · " + state + (family.RequestInProgress ? " · a change is in progress" : string.Empty)));
        if (family.DisabledDetail is { } detail) body.Children.Add(PanelParts.Status(detail));
        var options = new List<(string Value, string Label)>();
        if (family.BundledDefault is { } bundled) options.Add((Bundled, "The bundled version, " + bundled.Version));
        // Only installed candidates can be chosen; missing ones still get their own rows below.
        options.AddRange(from candidate in family.Candidates where candidate.Installed
            select (Key(candidate.Candidate), candidate.Candidate.Version + " · " + candidate.Candidate.SourceLocation));
        // The current value is the bundled sentinel when the selection mode is "BundledDefault",
        // otherwise the selected candidate's key, or null when there is neither.
        var active = family.Selection?.Mode == "BundledDefault" ? Bundled : family.SelectedCandidate is { } selected ? Key(selected) : null;
        body.Children.Add(RemoteLayout.Field("Version", Forms.Select(options, active,
            value => SelectAsync(family, value))));
        foreach (var candidate in family.Candidates)
            body.Children.Add(Candidate(family, candidate));
        return PanelParts.CollapsibleSection(family.Name, body, false, false, out _);
    }

    private DockPanel Candidate(RemotePluginFamily family, RemotePluginCandidate candidate)
    {
        var version = (candidate.DisplayName ?? family.Name) + " " + candidate.Candidate.Version
            + (candidate.Installed ? string.Empty : " · missing");
        // The source is part of which build a plugin id names, so it is shown beside the
        // version.
        var meta = RemoteLayout.Lines(version, [
            candidate.Candidate.SourceLocation,
            candidate.Description,
            candidate.ContractWarning,
            candidate.LastAttempt is { } last ? "Last attempt: " + last : null, .. candidate.Problems]);
        // Ticking or clearing the box sends a "fallback" action at once, with an unset check state
        // sent as false.
        var fallback = new CheckBox
        {
            Content = "Recovery may use it",
            IsChecked = candidate.Fallback,
            Classes = { "panel-check" },
        };
        fallback.IsCheckedChanged += (_, _) => ChangeAsync("plugins.act",
            Act("fallback") with
            {
                Candidate = candidate.Candidate,
                Fallback = fallback.IsChecked ?? false,
            });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        actions.Children.Add(fallback);
        actions.Children.Add(PanelParts.RowButton("Retry", () => ChangeAsync(
            "plugins.act", Act("retry") with { Candidate = candidate.Candidate })));
        // An installed version is removed through the confirmation dialog, while a missing one is
        // forgotten directly with no prompt.
        actions.Children.Add(candidate.Installed
            ? PanelParts.RowButton("Remove", () => RemoveAsync(family, candidate))
            : PanelParts.RowButton("Forget", () => ChangeAsync("plugins.act",
                Act("forget") with { Candidate = candidate.Candidate })));
        var box = new StackPanel { Spacing = 1 };
        box.Children.Add(meta);
        box.Children.Add(actions);
        return RemoteLayout.ListItem(PanelParts.FlatRow(box), meta);
    }

    private async Task SelectAsync(RemotePluginFamily family, string value)
    {
        // The chosen value is mapped back by key: the sentinel becomes a "BundledDefault"
        // selection with no version or location, and any other value names an "Explicit" version
        // and source location.
        var selection = value == Bundled
            ? new RemoteCandidateSelection("BundledDefault", null, null)
            : family.Candidates.Select(candidate => candidate.Candidate).First(candidate => Key(candidate) == value) is { } wanted
                ? new RemoteCandidateSelection("Explicit", wanted.Version, wanted.SourceLocation)
                : null;
        await ChangeAsync("plugins.act",
            Act("select") with { PluginId = family.PluginId, Selection = selection }).ConfigureAwait(true);
    }

    private async Task RemoveAsync(RemotePluginFamily family, RemotePluginCandidate candidate)
    {
        var replacements = new List<(string Value, string Label)>();
        // The bundled build is offered as a replacement only if it is not the very version being
        // removed, compared by key.
        if (family.BundledDefault is { } bundled && Key(bundled) != Key(candidate.Candidate))
            replacements.Add((Bundled, "Use the bundled version"));
        replacements.AddRange(from other in family.Candidates
            where other.Installed && Key(other.Candidate) != Key(candidate.Candidate)
            select (Key(other.Candidate), "Use " + other.Candidate.Version));
        // "Turn it off", with an empty value, is always added last, so the replacement list is
        // never empty.
        replacements.Add((string.Empty, "Turn it off"));

        // The default is the first entry: the bundled build when offered, else the first other
        // installed version, else turning the plugin off.
        var replacement = replacements[0].Value;
        // The select writes into the local replacement, which is read only after the dialog
        // closes.
        var body = Forms.Stack(6, Forms.Field("Then", Forms.Select(replacements, replacement, chosen => replacement = chosen)));
        // The data-removal box is always added but shown only when the candidate supplies a
        // prompt; a hidden box stays unticked, so no data removal is requested.
        var data = new CheckBox { Content = candidate.DataRemovalPrompt ?? string.Empty, IsVisible = candidate.DataRemovalPrompt is not null };
        body.Children.Add(data);
        var request = new ConfirmationRequest("Remove plugin version",
            $"Remove {family.Name} {candidate.Candidate.Version} from that Harness?", "Remove", true, body);
        // Declining the dialog sends nothing.
        if (!await Ui.ConfirmAsync(request).ConfigureAwait(true)) return;
        // Only a key value is looked up, for example "1.2|local" back to the candidate with
        // version 1.2 and location "local".
        var replacementCandidate = replacement is Bundled or ""
            ? null : family.Candidates.Select(item => item.Candidate).First(item => Key(item) == replacement);
        // The replacement kind becomes "bundled", null when turning it off, or "candidate" when
        // another version is named.
        var removal = new RemotePluginRemoval(candidate.Candidate, replacement == Bundled ? Bundled : replacement == "" ? null : "candidate",
            replacementCandidate, data.IsChecked ?? false);
        await ChangeAsync("plugins.act", Act("remove") with { Removal = removal }).ConfigureAwait(true);
    }

    private DockPanel Role(RemoteCoreRole role)
    {
        var meta = RemoteLayout.Lines(role.RoleId + (role.Required ? " · required" : string.Empty),
            "Running " + (role.Running is { } running ? running.PluginId + " " + running.Version : "nothing")
                + (role.RunningReason is { } reason ? ": " + reason : string.Empty));
        var options = new List<(string Value, string Label)>();
        if (role.BundledDefault is { } defaultCandidate)
            options.Add((Bundled, "The bundled provider, " + defaultCandidate.PluginId + " " + defaultCandidate.Version));
        // The bundled default is left out here because the sentinel entry above already offers it.
        options.AddRange(from candidate in role.Candidates where !candidate.IsBundledDefault
            select (Key(candidate.Candidate), candidate.DisplayName + " " + candidate.Candidate.Version
                + (candidate.FailedLastStart ? " · failed its last start" : string.Empty)
                + (candidate.OtherRoles.Count > 0 ? " · also " + string.Join(", ", candidate.OtherRoles) : string.Empty)));
        // Roles mark the bundled choice with "Bundled", whereas families use the selection mode
        // "BundledDefault".
        var active = role.Choice == "Bundled" ? Bundled : role.Selected is { } current ? Key(current) : null;
        meta.Children.Add(RemoteLayout.Nested(RemoteLayout.Field("Provider", Forms.Select(options, active,
            value => SwitchAsync(role, value)))));
        // What the last switch reported stays visible, with its diagnostic when one exists.
        if (role.LastSwitch is { } last)
            meta.Children.Add(RemoteLayout.Detail("Last switch: " + last.Phase + (last.Diagnostic is { } diagnostic ? ": " + diagnostic : string.Empty)));
        return PanelParts.FlatRow(meta);
    }

    private async Task SwitchAsync(RemoteCoreRole role, string value)
    {
        // A null candidate in the switch request stands for the bundled provider.
        var candidate = value == Bundled ? null
            : role.Candidates.Select(item => item.Candidate).First(item => Key(item) == value);
        var target = candidate is null ? "the bundled provider"
            : role.Candidates.First(item => item.Candidate == candidate).DisplayName + " " + candidate.Version;
        var confirm = new ConfirmationRequest("Switch core role",
            $"Switch {role.RoleId} to {target}? Its data moves through that Harness's journal, as on the desktop.", "Switch");
        // The select has already moved to the declined value, so reloading rebuilds the row with
        // the role's actual provider.
        if (!await Ui.ConfirmAsync(confirm).ConfigureAwait(true))
        {
            await LoadAsync().ConfigureAwait(true);
            return;
        }
        // When no result comes back, the page is neither reloaded nor is a toast shown.
        var switched = await RequestAsync<RemotePluginSwitched>(
            "plugins.act", Act("switch") with { RoleId = role.RoleId, Candidate = candidate },
            "plugins.switch").ConfigureAwait(true);
        if (switched is null) return;
        await LoadAsync().ConfigureAwait(true);
        // A missing operation id means no switch was started, since the role already ran that
        // provider.
        Services.Toast(switched.OperationId is null
            ? "The role already runs that provider."
            : "The role is switching; that Harness restarts its provider.");
    }

    private async Task ImportAsync()
    {
        // The upload returns an identifier for the archive on that Harness, and nothing happens
        // when it returns none.
        if (await RemoteFilePick.UploadAsync(this, Control, "Import a plugin archive", Say).ConfigureAwait(true) is not { } identifier) return;
        var imported = await RequestAsync<RemotePluginImported>(
            "plugins.import", new RemoteImport(identifier), "plugins.imported").ConfigureAwait(true);
        if (imported is null) return;
        await LoadAsync().ConfigureAwait(true);
        // A refusal from the Harness is reported through Say, after the reload, and a successful
        // install gets a toast naming its plugin id and version.
        if (imported.Problem is { } refusal) Say(refusal);
        else if (imported.Candidate is { } installed) Services.Toast(installed.PluginId + " " + installed.Version + " is installed.");
    }

    /// <summary>An action with nothing set but its kind.</summary>
    private static RemotePluginAct Act(string action) => new(action, null, null, null, null, null, null);

    /// <summary>Version then location: one field could not tell apart two builds that
    /// report the same version.</summary>
    private static string Key(RemoteCandidate candidate) => candidate.Version + "|" + candidate.SourceLocation;
}
