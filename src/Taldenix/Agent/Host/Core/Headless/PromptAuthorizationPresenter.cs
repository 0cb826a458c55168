using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Headless;

/// <summary>
/// Presents the sign-in address as a prompt, so the sign-in can complete from any device, and waits on that prompt
/// until it is cancelled.
/// </summary>
internal sealed class PromptAuthorizationPresenter(IPrompts prompts) : IAuthorizationPresenter
{
    /// <inheritdoc />
    public async Task PresentAsync(Uri authorize, CancellationToken cancellationToken)
    {
        // This method never returns normally: it ends only by throwing on cancel or when the token
        // is cancelled.
        ArgumentNullException.ThrowIfNull(authorize);

        UrlActionPrompt prompt = new("Sign in on your device", authorize.Host, new Uri(authorize.GetLeftPart(UriPartial.Path), UriKind.Absolute), [UrlPromptAction.Done, UrlPromptAction.Cancel])
        {
            LaunchUri = authorize,
            Blocking = true
        };

        // Blocking is set so the sign-in prompt holds until answered, unlike the open prompt,
        // which has a timeout.
        await using IUrlActionPromptLease lease = await prompts.ShowUrlActionAsync(prompt, cancellationToken).ConfigureAwait(false);
        UrlPromptAction action;

        do
        {
            action = await lease.ReadActionAsync(cancellationToken).ConfigureAwait(false);
        }
        // A launch elsewhere is not a reason to stop listening here: the sign-in may complete on any device.
        while (action != UrlPromptAction.Cancel);

        // Reaching here means the person chose Cancel, so the sign-in is reported as cancelled.
        throw new OperationCanceledException("The sign-in was cancelled.");
    }
}
