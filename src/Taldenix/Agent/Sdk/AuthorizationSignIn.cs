using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Sdk;

/// <summary>Pairs browser presentation with the callback it is meant to complete.</summary>
public static class AuthorizationSignIn
{
    /// <summary>
    /// Runs the browser presentation and callback wait as one operation.
    /// </summary>
    /// <param name="callback">The lease that receives the redirect.</param>
    /// <param name="authorize">The provider sign-in URI to present.</param>
    /// <param name="presenter">The host's presentation for <paramref name="authorize"/>, or <c>null</c> to use the external browser.</param>
    /// <param name="browser">The host's fallback external browser launcher.</param>
    /// <param name="cancellationToken">Stops both the presentation and the wait.</param>
    public static async Task<AuthorizationCallbackResult> RunAsync(
        IAuthorizationCallbackLease callback,
        Uri authorize,
        IAuthorizationPresenter? presenter,
        IExternalBrowser browser,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ArgumentNullException.ThrowIfNull(authorize);
        ArgumentNullException.ThrowIfNull(browser);

        // Without a presenter, the browser is only launched and not awaited for closing, so the
        // callback wait alone decides the result.
        if (presenter is null)
        {
            await browser.OpenAsync(authorize, cancellationToken).ConfigureAwait(false);
            return await callback.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var presentation = PresentAsync();
        var waiting = callback.WaitAsync(stop.Token);
        await Task.WhenAny(presentation, waiting).ConfigureAwait(false);

        // If the presentation finished first, the page closed before any redirect arrived, so the
        // wait is stopped and sign-in fails as cancelled.
        if (!waiting.IsCompleted)
        {
            await stop.CancelAsync().ConfigureAwait(false);
            try
            {
                // The wait is drained so it never runs unobserved; its cancellation or fault is
                // dropped.
                await waiting.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            // A presentation fault surfaces here instead of the cancellation below.
            await presentation.ConfigureAwait(false);
            throw new OperationCanceledException("The sign-in page closed before the sign-in finished.");
        }

        // The redirect arrived, so the page is told to close; its outcome, including cancellation,
        // must not replace the callback result.
        await stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await presentation.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        return await waiting.ConfigureAwait(false);

        async Task PresentAsync()
        {
            await presenter!.PresentAsync(authorize, stop.Token).ConfigureAwait(false);
        }
    }
}
