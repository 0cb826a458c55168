using Avalonia.Collections;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Remote;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Shows the progress of a sign-in on one of the agent's accounts in
/// one small block of its own.</summary>
internal sealed partial class RemoteSignInField : UserControl
{
    private readonly RemoteServices services;
    private readonly StackPanel body = Forms.Stack(2);

    /// <summary>Creates a field under the given services.</summary>
    public RemoteSignInField(RemoteServices services)
    {
        this.services = services;
        Content = body;
    }

    /// <summary>Runs one sign-in request on the open destination and shows its
    /// progress until it returns.</summary>
    /// <param name="type">The request's type.</param>
    /// <param name="body">The request's body: the account rides along.</param>
    public async Task<RemoteSignInResult?> RunAsync(string type, object body)
    {
        // With no open destination nothing is sent and no progress is shown.
        var destination = services.Control.Destination;
        if (destination is null) return null;
        Show("Starting the sign-in…");
        try
        {
            // Stays on the UI thread after the await, since Clear and the toast touch the view.
            var result = await services.SignIns
                .SignInAsync(destination, type, body, PresentAsync, CancellationToken.None).ConfigureAwait(true);
            if (result.Succeeded)
            {
                this.body.Children.Clear();
                services.Toast(result.Message ?? "Signed in.");
            }
            else
            {
                Show(result.Message ?? "The sign-in did not finish.");
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            Show("The sign-in was cancelled.");
        }
        catch (Exception ex) when (ex is RemoteErrorException or RemoteUnavailableException
            or TimeoutException)
        {
            // Only these failures are shown in the field; any other exception propagates to the
            // caller.
            Show(ex is RemoteErrorException shown ? shown.Shown : ex.Message);
        }
        return null;
    }

    private async Task PresentAsync(RemoteSignInOpen open, CancellationToken cancellationToken)
    {
        // Shown until cancelled here or until the sign-in ends.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var detail = RemoteLayout.Detail("Sign in on the page that opened in your browser. " +
                "This finishes by itself.");
            var cancel = PanelParts.TextButton("Cancel", "secondary", () =>
            {
                // Cancelling here faults the present step with a cancellation, which RunAsync
                // reports as "cancelled".
                done.TrySetCanceled();
                return Task.CompletedTask;
            });
            body.Children.Clear();
            body.Children.Add(detail);
            body.Children.Add(RemoteLayout.Nested(PanelParts.FlatRow(cancel)));
        });
        // Ends on the local Cancel or when the sign-in's token is cancelled; it never completes
        // normally.
        await done.Task.WaitAsync(cancellationToken).ConfigureAwait(true);
    }

    private void Show(string text)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            body.Children.Clear();
            body.Children.Add(RemoteLayout.Detail(text));
        });
}
