/*
 * Builds a modal yes/no prompt and hands the user's choice back as an awaitable task. AskAsync
 * creates the dialog, shows it on the given ModalLayer, then awaits a completion source that
 * Finish completes. The Cancel button, RequestDismiss and token cancellation all finish with
 * false, and the confirm button finishes with true. Finish closes the layer only on the first
 * completion, so any later clicks or dismissals do nothing. The optional checkbox is reported as
 * Extra, and only when the user confirmed.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Composition;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// A yes/no question. The caller passes the details of what is about to be
/// destroyed, so the user sees what they are consenting to.
public sealed class ConfirmDialog : IModal
{
    private readonly ModalLayer layer;
    private readonly Border view;
    /// <summary>
    /// With asynchronous continuations, the awaiting caller does not resume inside Finish, for
    /// example inside a Click handler, before layer.Close has run.
    /// </summary>
    private readonly TaskCompletionSource<(bool Confirmed, bool Extra)> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stays null when no extraLabel is given, and Finish then reports Extra as false.
    /// </summary>
    private readonly CheckBox? extra;

    private ConfirmDialog(ModalLayer layer, string title, string? message, Control? details,
        string confirmation, bool destructive, string? extraLabel, SurfaceScopeContext? scope, string cancelLabel, DialogSize size)
    {
        this.layer = layer;
        var body = new StackPanel { Spacing = 12 };
        var heading = new TextBlock { Text = title };
        heading.Classes.Add("dialog-title");
        body.Children.Add(heading);
        if (message is not null)
        {
            var description = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            description.Classes.Add("dialog-description");
            body.Children.Add(description);
        }
        // The caller's control becomes a child of the body, so it must not already have another
        // parent.
        if (details is not null) { details.Classes.Add("confirm-details"); body.Children.Add(details); }
        if (extraLabel is not null) { extra = new CheckBox { Content = extraLabel }; body.Children.Add(extra); }

        var footer = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        footer.Classes.Add("dialog-footer");
        var cancel = new Button { Content = cancelLabel };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => Finish(false);
        var confirm = new Button { Content = confirmation };
        confirm.Classes.Add(destructive ? "destructive" : "primary");
        confirm.Click += (_, _) => Finish(true);
        footer.Children.Add(cancel);
        footer.Children.Add(confirm);
        var page = new DockPanel();
        // The footer is docked before the scroll viewer is added, so the last child fills the
        // remaining space and the buttons stay visible while the body scrolls.
        DockPanel.SetDock(footer, Dock.Bottom);
        page.Children.Add(footer);
        // Disabling horizontal scrolling makes wrapped text wrap at the dialog width instead of
        // widening it.
        page.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        var content = new CompositionTarget
        {
            TargetName = "confirmation",
            Scope = scope ?? new SurfaceScopeContext(null, null),
            Content = page
        };
        content.Classes.Add("dialog-composition-content");
        view = new Border { Child = content, Focusable = true };
        view.Classes.Add("alert-dialog");
        view.Classes.Add(DialogSizes.StyleClass(size));
    }

    public Control View => view;

    /// <summary>Show the prompt and return the user's answer. Cancelling the
    /// token withdraws the prompt without an answer.</summary>
    public static async Task<(bool Confirmed, bool Extra)> AskAsync(ModalLayer layer, string title,
        string? message = null, Control? details = null, string confirmation = "Delete", bool destructive = true,
        string? extraLabel = null, SurfaceScopeContext? scope = null, string cancelLabel = "Cancel",
        DialogSize size = DialogSize.Narrow, CancellationToken cancellationToken = default)
    {
        // An already cancelled token throws before anything is built or shown.
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new ConfirmDialog(layer, title, message, details, confirmation, destructive, extraLabel, scope,
            cancelLabel, size);
        layer.Show(dialog);
        // Cancellation callbacks may run on any thread, so Finish is posted to the UI thread. The
        // registration is disposed when this method returns, and a cancellation that arrives after
        // an answer only hits a failed TrySetResult.
        await using var cancelled = cancellationToken.Register(() =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.Finish(false)));
        // Resumes on the captured context, so the caller continues on the UI thread.
        return await dialog.answer.Task.ConfigureAwait(true);
    }

    public void RequestDismiss() => Finish(false);

    private void Finish(bool confirmed)
    {
        // For example, Cancel with the box ticked gives (false, false), and confirm with the box
        // ticked gives (true, true).
        if (!answer.TrySetResult((confirmed, confirmed && extra?.IsChecked == true)))
            return;
        layer.Close(this);
    }
}
