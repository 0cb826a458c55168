using Taldenix.Agent.Common.UI.Dialogs;

using Taldenix.Agent.Host.Core.Plugins;

using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Headless;

/// <summary>

/// The plugin host's dialogs for a headless host, which has no window to show them in.

/// </summary>

internal sealed class HeadlessDialogs : IPluginDialogs

{

/// <inheritdoc />

public ValueTask<ISheet> ShowSheetAsync(IPrompts prompts, SheetRequest request, CancellationToken cancellationToken) =>

throw new InvalidOperationException("This needs a window; this Harness runs headless.");

/// <summary>

/// Asks through the Agent's own prompt queue, since there is no window to ask in.

/// </summary>

public async Task<bool> ConfirmAsync(IPrompts prompts, ConfirmationRequest request, CancellationToken cancellationToken)

{

// Both arguments are checked before the details test so a null request fails as an argument error.
ArgumentNullException.ThrowIfNull(prompts);

ArgumentNullException.ThrowIfNull(request);

// A confirmation with details a remote device cannot show stops rather than answering for a choice

// nobody saw.

if (request.Details is not null)

{

throw new InvalidOperationException("This confirmation has controls a remote device cannot show; this Harness runs headless.");

}

try

{

// Only a completed and confirmed answer counts as a yes.

ConfirmResult result = await prompts.ConfirmAsync(

new ConfirmPrompt(request.Title, request.Message) { ConfirmLabel = request.Confirmation, Blocking = true },

cancellationToken).ConfigureAwait(false);

// A dismissed, timed-out or declined prompt all count as no.
return result is { Status: PromptStatus.Completed, Confirmed: true };

}

catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)

{

// Cancellation by the caller is treated as a refusal; any other cancellation propagates.
return false;

}

}

}
