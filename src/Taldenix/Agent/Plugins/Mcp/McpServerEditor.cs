/*
 * Lets a user create or change one server entry. Every input writes straight into a McpServerForm
 * through a setter callback, so that form is the one state that ShowTransport, Snapshot and
 * SaveAsync all read. Switching transport rebuilds only the transport panel, using the form's
 * current values. Saving turns the form into an entry with ToEntry and shows its problem if it
 * cannot be built. Otherwise it sends the entry to the host, as an update when a control key
 * exists or as an addition when it does not, then hands the returned key to the saved callback.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// Adding or editing one server: name, transport with its connection fields,
/// and the advanced timeouts, with each field labelled above its control.
internal sealed class McpServerEditor : UserControl
{
    private readonly IMcpServersHost host;
    private readonly Guid? projectId;
    private readonly string? controlKey; // null when this is a new server.
    private readonly CancellationToken lifetime;
    private readonly Action<string> saved;
    private readonly McpServerForm form;
    /// <summary>
    /// Snapshot text taken at construction, before any control exists; Dirty compares against it,
    /// so an edit that is later undone counts as clean again.
    /// </summary>
    private readonly string opened;
    private readonly StackPanel transport = new() { Spacing = 8 };
    private readonly Border errorFrame;
    private readonly TextBlock error = McpUi.Text(string.Empty);
    private readonly Button save;
    private bool saving;

    public McpServerEditor(
        McpServersBinding binding,
        Guid? projectId,
        string? controlKey,
        McpServerForm? initial,
        Action<string> saved,
        Action cancel,
        CancellationToken lifetime)
    {
        host = binding.Host;
        this.projectId = projectId;
        this.controlKey = controlKey;
        this.lifetime = lifetime;
        this.saved = saved;
        form = initial ?? new McpServerForm();
        opened = Snapshot();
        errorFrame = McpUi.Notice(string.Empty, failed: true);
        errorFrame.Child = error;
        errorFrame.IsVisible = false;
        save = McpUi.Button("Save", "primary", () => SaveAsync(), "sm");

        var kind = new ComboBox { MinWidth = 160 };
        kind.Items.Add(new ComboBoxItem { Content = "stdio", Tag = McpServerForm.Stdio });
        kind.Items.Add(new ComboBoxItem { Content = "HTTP", Tag = McpServerForm.Http });
        // The selection is set before the handler is attached, so it does not write back to the
        // form. A Transport that matches no tag leaves nothing selected, and ShowTransport then
        // shows the HTTP fields because it tests only for stdio.
        kind.SelectedItem = kind.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == form.Transport);
        kind.SelectionChanged += (_, _) =>
        {
            if (kind.SelectedItem is ComboBoxItem item && item.Tag is string value) form.Transport = value;
            // The fields typed for the other transport stay in the form, but ToEntry writes only
            // the chosen transport's fields.
            ShowTransport();
        };

        var advanced = new StackPanel { Spacing = 8 };
        advanced.Children.Add(McpUi.Text("Timeouts in seconds, from 1 to 3600. Empty uses the default.", "muted"));
        advanced.Children.Add(McpUi.Field("Connect (default 30)",
            McpUi.Input(form.ConnectSeconds, value => form.ConnectSeconds = value, false)));
        advanced.Children.Add(McpUi.Field("Request (default 30)",
            McpUi.Input(form.RequestSeconds, value => form.RequestSeconds = value, false)));
        advanced.Children.Add(McpUi.Field("Tool (default 120)",
            McpUi.Input(form.ToolSeconds, value => form.ToolSeconds = value, false)));
        advanced.Children.Add(McpUi.Field("Operation (default 600)",
            McpUi.Input(form.MaxOperationSeconds, value => form.MaxOperationSeconds = value, false)));

        var panel = new StackPanel { Spacing = 8 };
        // A control key means an existing server, and the heading shows its name; for a new server
        // the heading reads global when there is no project id and project otherwise.
        panel.Children.Add(McpUi.Heading(
            controlKey != null ? "Edit " + form.Name
            : projectId == null ? "Add global server" : "Add project server", 3));
        panel.Children.Add(McpUi.Text("Write credentials as ${secret:NAME} in an environment value or header. Set their values under Credentials after saving.", "muted"));
        panel.Children.Add(McpUi.Field("Name", McpUi.Input(form.Name, value => form.Name = value, false)));
        panel.Children.Add(McpUi.Field("Transport", kind));
        panel.Children.Add(transport);
        panel.Children.Add(new Expander { Header = "Advanced", Content = advanced, HorizontalAlignment = HorizontalAlignment.Stretch });
        panel.Children.Add(errorFrame);
        panel.Children.Add(McpUi.Row(save, McpUi.Button("Cancel", "ghost", cancel, "sm")));

        Content = new ScrollViewer { Content = panel };
        // Called once here so the panel holds the initial transport's fields before the user
        // changes anything.
        ShowTransport();
    }

    public bool Dirty => Snapshot() != opened;

    private string Snapshot()
    {
        // The name is prefixed because the entry does not carry it. When the entry cannot be
        // built, the problem text stands in, so a new form snapshots as a newline plus "Enter a
        // name." and typing any name makes Dirty true.
        var (entry, error) = form.ToEntry();
        return form.Name + "\n" + (entry?.GetRawText() ?? error);
    }

    private void ShowTransport()
    {
        // Each call builds fresh controls seeded from the form, so switching back and forth keeps
        // whatever the setters already stored.
        transport.Children.Clear();
        if (form.Transport == McpServerForm.Stdio)
        {
            transport.Children.Add(McpUi.Field("Command", McpUi.Input(form.Command, value => form.Command = value, false)));
            transport.Children.Add(McpUi.Field("Arguments, one per line",
                McpUi.Input(form.Arguments, value => form.Arguments = value, multiline: true)));
            transport.Children.Add(McpUi.Field("Environment, one NAME=value per line",
                McpUi.Input(form.Environment, value => form.Environment = value, multiline: true)));
            return;
        }

        transport.Children.Add(McpUi.Text(
            "HTTP servers connect with Streamable HTTP. A server that only speaks the older HTTP with SSE transport is detected and connected that way.", "muted"));
        transport.Children.Add(McpUi.Field("URL", McpUi.Input(form.Url, value => form.Url = value, false)));
        transport.Children.Add(McpUi.Field("Headers, one Name: value per line",
            McpUi.Input(form.Headers, value => form.Headers = value, multiline: true)));

        var auth = new ComboBox { MinWidth = 160 };
        foreach (var mode in McpServerForm.AuthModes) auth.Items.Add(new ComboBoxItem { Content = mode, Tag = mode });
        // Selected before subscribing, for the same reason as the transport box; a mode that is
        // not in AuthModes leaves the box empty while the form keeps its value.
        auth.SelectedItem = auth.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == form.AuthMode);
        auth.SelectionChanged += (_, _) =>
        {
            if (auth.SelectedItem is ComboBoxItem item && item.Tag is string value) form.AuthMode = value;
        };
        transport.Children.Add(McpUi.Field("Authentication", auth));
        transport.Children.Add(McpUi.Field("OAuth profile", McpUi.Input(form.Profile, value => form.Profile = value, false)));
    }

    private void ShowError(string? text)
    {
        // Only null hides the frame; any other text, even an empty one, shows it.
        error.Text = text ?? string.Empty;
        errorFrame.IsVisible = text != null;
    }

    private async Task SaveAsync()
    {
        var (entry, problem) = form.ToEntry();
        // An invalid form sends nothing: the problem is shown and the button stays enabled.
        if (entry is not { } configured) { ShowError(problem); return; }

        saving = true;
        // Save is disabled before the first await so that a second click cannot start a parallel
        // save.
        save.IsEnabled = false;
        ShowError(null);
        try
        {
            var name = form.Name.Trim();
            // With a control key the call updates that server. Without one, it adds the server
            // under the project id, or globally when that id is null.
            var result = controlKey is { } key
                ? await host.UpdateAsync(key, name, configured, lifetime)
                : await host.AddAsync(projectId, name, configured, lifetime);
            // Only a success that returns a key calls saved; a success with no key falls through
            // to the error message.
            if (result is { Succeeded: true, ControlKey: { } created }) { saved(created); return; }
            ShowError(result.Message ?? "The server was not saved.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception caught)
        {
            // Cancellation caused by the editor's lifetime is swallowed by the filter above; every
            // other failure is logged and shown with its message.
            host.LogFailure("saving a server", caught);
            ShowError("The server was not saved: " + caught.Message);
        }
        finally
        {
            saving = false;
            // This runs on every exit, including the return after saved, so the button is always
            // enabled again.
            save.IsEnabled = !saving;
        }
    }
}
