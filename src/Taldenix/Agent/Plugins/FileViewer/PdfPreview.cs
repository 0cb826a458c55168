/*
 * Shows the PDF held in the shared viewer state when it belongs to this view's file; otherwise it
 * shows a password placeholder or nothing. An opened document gets a PdfViewer whose zoom and page
 * come from the document's stored position. Layout passes write any change back, and page requests
 * raised by the document are posted to the viewer. A locked document shows a placeholder that
 * raises a password dialog when it is shown or clicked, and a confirmed password goes to the
 * state's unlock. Leaving the visual tree stops page requests and cancels an open dialog.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Pdf;
using Taldenix.Agent.Plugin;
using Taldenix.FileViewer.Contracts;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Plugins.FileViewer;

internal sealed class PdfPreview : UserControl, IFileFind, IDisposable
{
    private readonly FileViewerState state;
    private readonly ViewerContext context;
    private readonly IPluginUi ui;
    private readonly OpenPdf? open;
    private readonly PdfViewer? viewer;
    private CancellationTokenSource? asking;

    public PdfPreview(FileViewerState state, ViewerContext context, IPluginUi ui)
    {
        this.state = state;
        this.context = context;
        this.ui = ui;
        var document = state.Current.Document;
        // A current document opened for another file is ignored, so this view never shows a stale
        // PDF.
        var pdf = document is not null && !(document.Context.File != context.File) ? document.Pdf : null;
        // With no matching PDF the control keeps no content, and the find members return 0.
        if (pdf is null) return;
        open = pdf.Document;
        if (open is null)
        {
            // A null document means the PDF did not open; the flag makes the first dialog say the
            // last password was wrong.
            Content = Locked(pdf.Status == Taldenix.Common.Pdf.PdfOpenStatus.IncorrectPassword);
            return;
        }
        viewer = new PdfViewer { Document = open.Document, Zoom = open.Position.Zoom };
        open.PageRequested += OnPageRequested;
        viewer.LayoutUpdated += (_, _) => Remember();
        Content = viewer;
        var page = open.Position.Page;
        // Restoring before the first layout would be discarded.
        Dispatcher.UIThread.Post(() => viewer.GoToPage(page), DispatcherPriority.Loaded);
    }

    public int CurrentMatch => viewer?.CurrentMatch ?? 0;

    public int Find(string query) => viewer?.Find(query) ?? 0;

    public void FindNext() => viewer?.FindNext();

    public void FindPrevious() => viewer?.FindPrevious();

    public void Dispose() => viewer?.Dispose();

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Unsubscribing stops page requests from reaching a view that has left the tree.
        if (open is not null) open.PageRequested -= OnPageRequested;
        asking?.Cancel();
    }

    private void OnPageRequested(int index) =>
        Dispatcher.UIThread.Post(() => viewer?.GoToPage(index));

    // Only a real change is stored, so restoring the position just this view
    // asked for cannot rewrite it.
    private void Remember()
    {
        if (open is null || viewer is null) return;
        var position = new PdfPosition(viewer.CurrentPage, viewer.Zoom);
        if (position != open.Position) open.Position = position;
    }

    private StackPanel Locked(bool incorrect)
    {
        var panel = new StackPanel();
        panel.Children.Add(PanelParts.Note("This PDF is password-protected."));
        var enter = PanelParts.TextButton("Enter password", "primary",
            () => { _ = AskPasswordAsync(false); return Task.CompletedTask; });
        enter.Margin = new Avalonia.Thickness(12, 0);
        enter.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        panel.Children.Add(enter);
        // Requested when the placeholder is presented, not on a click.
        panel.AttachedToVisualTree += (_, _) => _ = AskPasswordAsync(incorrect);
        return panel;
    }

    private async Task AskPasswordAsync(bool incorrect)
    {
        // Only one dialog runs at a time, so a click on the button while the automatic dialog is
        // open is ignored.
        if (asking is not null) return;
        using var question = new CancellationTokenSource();
        // The three caught exception types end the ask quietly, and the finally still clears the
        // guard so a later ask can run.
        try
        {
            asking = question;
            var password = new TextBox { PasswordChar = '•' };
            AutomationProperties.SetName(password, "Password");
            // Focus on attach, not in the constructor, which sits inside the
            // dialog's visual-tree creation.
            password.AttachedToVisualTree += (_, _) => password.Focus();
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(password);
            if (incorrect) body.Children.Add(FileViewerUi.Note("Incorrect password.", "error"));
            // The token lets detaching cancel the dialog through the field.
            var proceed = await ui.ConfirmAsync(new ConfirmationRequest(
                "Password required", $"{Path.GetFileName(context.File.Path)} is password-protected.",
                "Open", false, body), question.Token);
            // Unlock is started without being awaited, and an empty box sends an empty string.
            if (proceed) _ = state.UnlockAsync(password.Text ?? string.Empty);
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
        catch (NotSupportedException) { }
        finally { asking = null; }
    }
}

/// <summary>
/// Builds a wrapped, inset text block whose style class is the given kind, "muted" unless another
/// is passed.
/// </summary>
internal static class FileViewerUi
{
    public static TextBlock Note(string text, string kind = "muted") => new()
    {
        Text = text, TextWrapping = Avalonia.Media.TextWrapping.WrapWithOverflow,
        Margin = new Avalonia.Thickness(12, 6), Classes = { kind }
    };
}
