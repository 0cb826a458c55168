/*
 * Turns a clicked transcript file link into an action: ActivateAsync parses the target, finds the
 * owner's workspace index and resolves the reference within that index's scope. A single match
 * opens through the file link opener at the referenced line. Several matches become a menu under
 * the clicked control, and each item opens its file on its own. An unreadable file or a folder
 * produces a warning toast. Invalid-operation, I/O and argument failures are logged and reported
 * as a toast, while any other exception reaches the caller.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Links;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Links;

/// <summary>
/// Activation of transcript file links: a name the workspace holds opens
/// through the file link opener, an absent one is only logged, and a name
/// several files share offers them rather than guessing.
/// </summary>
public sealed class TranscriptFileLinks(
    WorkspaceFileIndexes indexes, FileLinkOpener opener, INotifier notifier)
{
    internal async Task ActivateAsync(
        string target, Control anchor, ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // Either a target that does not parse or an owner without an index ends activation here,
        // with nothing opened.
        if (FileReference.Parse(target) is not { } reference ||
            indexes.For(owner) is not { } files)
        {
            Serilog.Log.Information("A clicked file link was ignored because its transcript has no workspace index");
            return;
        }
        try
        {
            var resolution = await FileReferenceResolver.ResolveAsync(files.Scope, files.Index, reference, cancellationToken);
            switch (resolution.Kind)
            {
                // Resolution kinds not listed below end activation silently.
                default: return;
                case FileReferenceResolutionKind.Found:
                    // It opens the path resolution found.
                    await OpenAsync(files, owner, resolution.Found!.Path, reference.Line, cancellationToken);
                    break;
                case FileReferenceResolutionKind.Ambiguous:
                    // The menu is only shown here; the line from the clicked reference travels
                    // with every choice, so the picked file opens at that line.
                    Choose(anchor, files, owner, resolution.Matches, reference.Line);
                    break;
                case FileReferenceResolutionKind.NotFound:
                    Serilog.Log.Debug("A clicked file link names no file in the workspace: {Target}", reference.Path);
                    break;
                case FileReferenceResolutionKind.Unreadable:
                    await NotifyAsync("File unreadable", "This session may not read " + reference.Path + ".", cancellationToken);
                    break;
                case FileReferenceResolutionKind.Directory:
                    await NotifyAsync("Folder link", reference.Path + " names a folder, not a file.", cancellationToken);
                    break;
            }
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or ArgumentException)
        {
            // Resolution and the opener are where file stores actually fail.
            Serilog.Log.Warning("A clicked file link could not be opened ({ErrorDetails})", LiveDiagnostics.ExceptionText(error));
            // The warning goes to the log and the user hears of it through a toast under the same
            // cancellation token.
            await NotOpenedAsync(reference.Path, error, cancellationToken);
        }
    }

    private void Choose(
        Control anchor, OwnerFiles files, ConversationOwner owner,
        IReadOnlyList<FileReferenceMatch> matches, int? line)
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var match in matches)
        {
            var choice = new MenuItem { Header = match.RelativePath };
            // The chosen file opens on its own; OpenChosenAsync reports its failures.
            choice.Click += (_, _) => OpenChosenAsync(files, owner, match.Path, line);
            flyout.Items.Add(choice);
        }
        // Setting the attached flyout replaces any earlier one on the anchor, so clicking again
        // shows only the current matches.
        FlyoutBase.SetAttachedFlyout(anchor, flyout);
        FlyoutBase.ShowAttachedFlyout(anchor);
    }

    private async Task OpenChosenAsync(
        OwnerFiles files, ConversationOwner owner, string path, int? line)
    {
        // The chosen file opens after ActivateAsync has returned, so no caller token applies and
        // CancellationToken.None is used.
        try { await OpenAsync(files, owner, path, line, CancellationToken.None); }
        catch (Exception error) when (error is InvalidOperationException or IOException or ArgumentException)
        {
            Serilog.Log.Warning("A chosen file link could not be opened ({ErrorDetails})", LiveDiagnostics.ExceptionText(error));
            await NotOpenedAsync(path, error, CancellationToken.None);
        }
    }

    private Task<NotificationResult> NotOpenedAsync(
        string path, Exception error, CancellationToken cancellationToken) =>
        NotifyAsync("File link not opened", "Opening " + path + " failed " + ExceptionLogText.Cause(error), cancellationToken);

    private Task<FileOpenStatus> OpenAsync(
        OwnerFiles files, ConversationOwner owner, string path, int? line,
        CancellationToken cancellationToken) =>
        opener.OpenAsync(new FileOpenTarget(
            files.ProjectId, files.SessionId, owner, path, line), cancellationToken);

    private Task<NotificationResult> NotifyAsync(
        string title, string body, CancellationToken cancellationToken) =>
        notifier.NotifyAsync(new ToastNotification(title, body, ToastLevel.Warning), cancellationToken);
}
