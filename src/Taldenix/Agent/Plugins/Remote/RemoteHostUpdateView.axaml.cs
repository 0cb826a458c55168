using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>The Harness update: pick a project to build in, ask the Harness to update, and watch its progress — each step, then whether it updated, rolled back (why it failed, and where to look) or failed.</summary>
internal sealed class RemoteHostUpdateView : UserControl
{
    private readonly RemoteServices services;
    private readonly ComboBox projects;
    private readonly Button update;
    private readonly StackPanel steps;
    private readonly TextBlock message;
    private bool running;

    public RemoteHostUpdateView(RemoteServices services)
    {
        this.services = services!;
        message = PanelParts.Status(string.Empty, error: true);
        message.IsVisible = false;
        steps = new StackPanel();

        projects = new ComboBox { PlaceholderText = "Build in project" };
        projects.Classes.Add("panel-selector");
        AutomationProperties.SetName(projects, "Build in project");
        projects.SelectionChanged += (_, _) => Enable();

        update = PanelParts.TextButton("Update", "secondary", UpdateAsync);
        AutomationProperties.SetName(update, "Update that Harness");
        Enable();

        Content = Forms.Stack(spacing: 0,
            PanelParts.FlatRow(projects, update),
            message,
            steps);
    }

    /// <summary>The harness-side outcome as a line: the update's own reason for a rolled-back or failed one, the new version for an updated one.</summary>
    internal static string Outcome(RemoteHostUpdateState update) => update.State switch
    {
        "pending" => "Installing" + (update.Version is { } version ? " to " + version : string.Empty),
        "updated" => "Updated" + (update.Version is { } version ? " to " + version : string.Empty),
        "rolledBack" => "Rolled back: " + (update.Reason ?? "it did not pass its check") + ". The previous build is running." + (update.LogPath is { } where ? " Log: " + where : string.Empty),
        "failed" => "Failed: " + (update.Reason ?? "no reason was recorded") + "." + (update.LogPath is { } logPath ? " Log: " + logPath : string.Empty),
        var other => other + (update.Version is { } version ? " to " + version : string.Empty)
    };

    /// <summary>The Harness's projects in the order given, to build in, keeping the chosen one selected, or the only one when exactly one is listed; and its latest update, a pending one of which keeps Update disabled.</summary>
    public void ShowProjects(IReadOnlyList<RemoteConfigProject> listed, RemoteHostUpdateState? latest)
    {
        // The selection is read before the items are cleared, since clearing drops it; the project
        // id, not the item, is what survives the refresh.
        Guid? chosen = (projects.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        projects.Items.Clear();
        foreach (RemoteConfigProject project in listed)
        {
            projects.Items.Add(new ComboBoxItem { Content = project.Name, Tag = project.ProjectId });
        }

        // An id no longer listed falls back to the sole project when exactly one is listed,
        // otherwise to no selection, which leaves Update disabled.
        projects.SelectedItem = projects.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag is Guid id && chosen == id)
            ?? (listed.Count == 1 ? projects.Items[0] : null);

        // Only a pending latest update blocks a new request; updated, rolled-back, failed or no
        // update at all leaves Update available.
        running = latest is not null && latest.State == "pending";
        Enable();
    }

    /// <summary>One line of a running update's progress, as the Harness's updater wrote it — each step comes up as its own line, so the whole path stays on screen; whether that was the update's last step.</summary>
    public bool Append(RemoteHostProgress progress)
    {
        string stage = progress.Stage switch
        {
            "preparing" => "Preparing the update's session and workspace",
            "building" => "Building",
            "receiving" => "Receiving the build",
            "waiting" => "Waiting for running work to finish",
            "installing" => "Installing; the Harness restarts",
            "updated" => "Updated",
            "rolledBack" => "Rolled back; the previous build is running",
            "failed" => "Failed",
            var other => other
        };

        // These three stages end an update; any other stage, including an unknown one shown under
        // its own name, keeps the panel running.
        bool last = progress.Stage is "updated" or "rolledBack" or "failed";
        // Steps are only ever added here, so the whole path stays on screen until the next request
        // or a failed request clears it.
        steps.Children.Add(PanelParts.Status(stage + (progress.Text is { } detail ? ": " + detail : string.Empty), error: progress.Stage == "failed"));
        if (last)
        {
            running = false;
        }

        Enable();
        return last;
    }

    private async Task UpdateAsync()
    {
        // Update is disabled without a selection, so this guard only covers a click racing a
        // refresh that cleared the choice.
        if (projects.SelectedItem is not ComboBoxItem { Tag: Guid project })
        {
            return;
        }

        // Running is set before the await so a second click cannot send another request while this
        // one is outstanding.
        running = true;
        Enable();
        steps.Children.Clear();
        message.IsVisible = false;
        steps.Children.Add(PanelParts.Status("Asked the Harness to update.", error: false));
        try
        {
            // Each request carries a fresh id; progress is expected through Append, so a
            // successful reply leaves running set until a last stage arrives.
            await services.Control.RequestAsync<RemoteEmpty>("host.update", new RemoteHostUpdate(Guid.NewGuid().ToString("D"), project), "ok", CancellationToken.None);
        }
        catch (Exception error) when (error is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            steps.Children.Clear();
            // A remote error carries its own text meant for display; the others show their
            // exception message.
            message.Text = error is RemoteErrorException shown ? shown.Shown : error.Message;
            message.IsVisible = true;
            running = false;
            Enable();
        }
    }

    /// <summary>
    /// Both conditions must hold: nothing running and a project chosen.
    /// </summary>
    private void Enable() => update.IsEnabled = !running && projects.SelectedItem is not null;
}
