using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;
namespace Taldenix.Agent.Plugins.Remote;
/// <summary>Browses the remote machine's filesystem, listing folders only, for picking a
/// project's working directory the way a desktop folder dialog does, since the operator's
/// machine does not have the remote machine's directories to offer. Everything is on
/// demand against the remote, so nothing here trusts the last listing to still be right —
/// a folder can disappear between the listing and the click, and the remote answers that
/// with an error that is shown like any other.</summary>
internal sealed class RemoteFolderBrowser : UserControl
{
    private readonly RemoteControl control;
    private readonly TextBox path = new();
    private readonly StackPanel list = Forms.Stack(2);
    private readonly TextBlock message = Forms.Text(
        string.Empty,
        "muted");
    private RemoteFolders? shown;

    /// <param name="heading">What the browser is choosing, shown above it.</param>
    /// <param name="start">Where it opens, as the remote resolves it.</param>
    /// <param name="chosen">Called with the folder the operator has decided on — the one
    /// shown, which is what "Use this folder" exists to pick even while drilling down.</param>
    /// <param name="cancelled">Optional; leaves the browser with nothing chosen.</param>
    public RemoteFolderBrowser(
        RemoteControl control,
        string heading,
        string start,
        Action<string> chosen,
        Action? cancelled)
    {
        this.control = control;

        message.IsVisible = false;
        AutomationProperties.SetName(path, "Folder");
        Button go = Forms.Button("Go", "secondary", () => OpenAsync(path.Text));
        Button up = Forms.Button("Up", "secondary", () =>
        {
            // Null both before the first listing arrives and at a root with no parent, so Up then
            // does nothing.
            string? parent = shown?.Parent;
            return parent is null ? Task.CompletedTask : OpenAsync(parent);
        });
        Button use = Forms.Button("Use this folder", "primary", () =>
        {
            // Does nothing until a listing has succeeded, so a failed start never hands back an
            // unresolved path.
            if (shown is { } folder) chosen(folder.Path);
        });

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Without a cancel callback there is no way back, and the operator can only choose a
        // folder.
        if (cancelled is not null) actions.Children.Add(Forms.Button("Back", "ghost", cancelled));
        actions.Children.Add(use);

        // The listing scrolls past a fixed height: a folder with hundreds of children
        // would otherwise push the page past the window.
        Content = Forms.Stack(8,
            Forms.Text(heading, "label"),
            Forms.Row(path, go, up),
            message,
            new ScrollViewer { Content = list, MaxHeight = 360 },
            actions);
        // Fire-and-forget: every failure the remote can report is caught inside, so the discarded
        // task only ends by returning.
        _ = OpenAsync(start);
    }

    /// <summary>Lists one remote folder — the field's own contents, or nothing when the
    /// remote cannot list it, which is reported rather than thrown: the operator can edit
    /// the path and go again, which is the whole recovery story.</summary>
    private async Task OpenAsync(string folder)
    {
        try
        {
            RemoteFolders listed = await control.RequestAsync<RemoteFolders>(
                "folders.list",
                new RemoteFoldersList(folder),
                "folders")
                .ConfigureAwait(true);
            shown = listed;
            // Text is set every time but shown only when the remote left folders out; with zero
            // omitted the stale count stays hidden.
            message.IsVisible = shown.Omitted > 0;
            message.Text = $"{shown.Omitted} more folders are not listed; type the path to open one.";
        }
        catch (Exception exception) when (
            exception is RemoteErrorException
                or RemoteUnavailableException
                or TimeoutException
                or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException)
        {
            // The pattern variable shadows the field here; the field keeps the last good listing,
            // so Up and "Use this folder" still act on the folder last shown, not the one that
            // failed.
            message.Text = exception is RemoteErrorException shown ? shown.Shown : exception.Message;
            message.IsVisible = true;
            return;
        }

        // Reached only after a successful listing, since the catch returns; the field is rewritten
        // to the path as the remote resolved it, so Go and Up work from the canonical form.
        path.Text = shown.Path;
        list.Children.Clear();
        foreach (RemoteFolder child in shown.Folders)
        {
            // Full width and left aligned: a centred folder name looked like a caption
            // rather than a button.
            Button button = Forms.Button(child.Name, "ghost", () => OpenAsync(child.Path));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            list.Children.Add(button);
        }
        if (shown.Folders.Count == 0)
        {
            // Says so when there is nothing inside, so an empty listing does not read
            // as a dead button.
            list.Children.Add(Forms.Text("No folders inside this one.", "muted"));
        }
    }
}
