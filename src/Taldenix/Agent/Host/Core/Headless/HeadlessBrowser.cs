using Taldenix.Agent.Host.Core.Prompts;

using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Headless;

/// <summary>

/// An external browser for a host with no screen: the address becomes a prompt a person opens on their own device.

/// </summary>

internal sealed class HeadlessBrowser : IExternalBrowser, IExternalOpen

{

// How long the prompt stays up before nobody opening it counts as a timeout.

private static readonly TimeSpan Limit = TimeSpan.FromMinutes(30);

/// <summary>
/// Shared with the rest of the presentation, so the open prompt joins the same queue as every other
/// prompt.
/// </summary>
private readonly PendingPrompts _prompts;

/// <summary>

/// Creates the browser over the presentation's one queue.

/// </summary>

/// <param name="prompts">The prompts awaiting a person.</param>

public HeadlessBrowser(PendingPrompts prompts) => _prompts = prompts;

/// <summary>

/// A headless host never opens an address without a screen.

/// </summary>

public bool CanOpenWithoutScreen => false;

/// <inheritdoc />

public Task OpenAsync(Uri address, bool giveScreen, CancellationToken cancellationToken = default) =>

OpenAsync(address, cancellationToken);

/// <inheritdoc />

public async Task OpenAsync(Uri address, CancellationToken cancellationToken = default)

{

// The check below rejects relative addresses, any scheme other than https, and addresses with user
// info, rather than showing them on another device.
ArgumentNullException.ThrowIfNull(address);

// Only a plain https address without user info is offered to a remote device.

if (address is not { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0 })

{

throw new InvalidOperationException("This address can open only on a device with a browser; this Harness runs headless.");

}

// The address is shown without its query and fragment, while LaunchUri keeps the full address for
// the device that opens it.
UrlActionPrompt prompt = new("Open on your device", address.Host, new Uri(address.GetLeftPart(UriPartial.Path), UriKind.Absolute), [UrlPromptAction.Done, UrlPromptAction.Cancel])

{

LaunchUri = address,

Timeout = Limit

};

// The lease is not tied to the caller's token for creation, so a cancelled caller still gets
// through the read loop and raises its own cancellation.
await using UrlActionPromptLease lease = new(_prompts, "agent-ds.core", "Taldenix", prompt, CancellationToken.None, cancellationToken);

// A launch or Done completes the open and a cancel stops it; any other answer keeps waiting.

while (true)

{

UrlPromptAction action;

try

{

action = await lease.ReadActionAsync(cancellationToken).ConfigureAwait(false);

}

catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)

{

// A cancellation the caller did not ask for is the prompt running out its Limit, so it is reported
// as a timeout.
throw new TimeoutException($"Nobody opened {address.Host} on a remote device.");

}

switch (action)

{

case UrlPromptAction.Cancel:

throw new OperationCanceledException("The address was not opened.");

case UrlPromptAction.Done:

case UrlPromptAction.LaunchUri:

return;

}

}

}

}
