/*
 * Runs dialog work on the UI thread and reports how a dialog ended. ShowSheetAsync builds an
 * OpenSheet there and hands it back as an ISheet while the caller continues. ConfirmAsync passes a
 * request's fields to ConfirmDialog.AskAsync and turns cancellation into a false answer. OpenSheet
 * holds the live Sheet and a completion that settles at most once: true through Complete, false
 * through a dismissal or disposal. After either, its sheet field is null, so later calls find
 * nothing to close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// <summary>Presents dialogs and sheets on a modal layer and reports what answer a dialog produced.</summary>
public sealed class DialogPresenter
{
    private ModalLayer? layer;

    public DialogPresenter(ModalLayer layer) => this.layer = layer;

    /// <summary>
    /// Open a sheet while its caller continues. Disposing the returned sheet closes it.
    /// </summary>
    public async ValueTask<ISheet> ShowSheetAsync(
        SheetRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The token is checked here and again on the UI thread, because it may be cancelled while
        // the work waits in the dispatcher queue.
        cancellationToken.ThrowIfCancellationRequested();
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sheet = new OpenSheet();
            sheet.Show(layer!, request);
            return (ISheet)sheet;
        });
    }


    /// <summary>
    /// Present a _ConfirmationRequest_ and answer whether it was confirmed. Cancellation answers
    /// <see langword="false"/> -- abandoning an operation never also performs it.
    /// </summary>
    public async Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Only the first element of the dialog's result is used; the second is discarded.
            var (affirmed, _) = await Dispatcher.UIThread.InvokeAsync(
                () => ConfirmDialog.AskAsync(
                    layer!,
                    request.Title,
                    request.Message,
                    request.Details,
                    request.Confirmation,
                    request.Destructive,
                    null,
                    null,
                    "Cancel",
                    request.Size,
                    cancellationToken));
            return affirmed;
        }
        catch (OperationCanceledException)
        {
            // The operation was abandoned, which is not confirmation.
            return false;
        }
    }

    private sealed class OpenSheet : ISheet, IAsyncDisposable
    {
        /// <summary>
        /// Awaiters of Completion resume asynchronously rather than inline inside Finish, which
        /// runs on the UI thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Sheet? sheet;

        public Task<bool> Completion => completion.Task;
        public void Show(ModalLayer layer, SheetRequest request)
        {
            sheet = new Sheet(
                layer,
                request.Title,
                request.Content,
                request.Description,
                null,
                request.Footer,
                "sheet",
                "dialog",
                null,
                request.Size)
            {
                CanDismiss = request.CanDismiss,
                Dismissed = () =>
                {
                    // A backdrop press, the Escape key or RequestDismiss reaches here, so a
                    // dismissed sheet reports false.
                    Finish(answered: false);
                    return Task.CompletedTask;
                }
            };
            sheet.Show();
        }

        public void Complete() => Dispatcher.UIThread.Post(() =>
        {
            var open = sheet;
            // Once the sheet has been finished by dismissal or disposal, a later Complete does
            // nothing.
            if (open is null)
            {
                return;
            }
            open.Answered();
            open.Close();
            Finish(answered: true);
        });

        /// <summary>
        /// This is posted to the UI thread and does nothing once the sheet is finished.
        /// </summary>
        public void RequestDismiss() => Dispatcher.UIThread.Post(() => sheet?.RequestDismiss());

        public async ValueTask DisposeAsync() => await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var open = sheet;
            if (open is not null)
            {
                open.Answered();
                open.Close();
            }
            // Finish runs even when the sheet already finished; TrySetResult keeps the first
            // answer, so a sheet completed with true stays true.
            Finish(answered: false);
        });

        private void Finish(bool answered)
        {
            sheet = null;
            completion.TrySetResult(answered);
        }
    }
}
