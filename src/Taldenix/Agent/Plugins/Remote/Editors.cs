using System.Text.Json;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// What an editing Sheet over remote admin shares: the discard confirmation,
/// and a gate over events that holds the latest answer back until
/// <see cref="RemoteEventGate.OpenAsync"/> drains it.
/// </summary>
internal sealed class RemoteDiscardGuard(IPluginUi ui, string noun, Func<bool> dirty)
{
    private bool discarding;

    public ISheet? Sheet { get; set; }

    /// <summary>What a declined discard leaves on screen.</summary>
    public Action? Kept { get; init; }

    /// <summary>True = let the Sheet close; false = the user is asked and,
    /// once they agree, the dismissal retries.</summary>
    public bool CanDismiss()
    {
        // Once a confirmed discard is under way, the retried dismissal must pass without asking
        // again.
        if (discarding || !dirty())
        {
            return true;
        }
        // The question runs without being awaited so this check can answer at once; agreeing
        // retries the dismissal.
        _ = AskThenDismissAsync();
        return false;
    }

    public async Task<bool> ConfirmDiscardAsync()
    {
        if (!dirty() || await AskAsync().ConfigureAwait(true))
        {
            return true;
        }
        Kept?.Invoke();
        return false;
    }

    private async Task AskThenDismissAsync()
    {
        if (!await AskAsync().ConfigureAwait(true))
        {
            Kept?.Invoke();
            return;
        }
        discarding = true;
        Sheet?.RequestDismiss();
    }

    private Task<bool> AskAsync() => ui.ConfirmAsync(new ConfirmationRequest(
        "Discard " + noun + " changes?",
        "Your unsaved " + noun + " changes will be lost.",
        "Discard", Destructive: true));
}

internal sealed class RemoteEventGate(Func<object, CancellationToken, Task> send)
{
    private readonly object gate = new();
    private bool open;
    private object? held;

    public async ValueTask SendAsync(object body, CancellationToken cancellationToken)
    {
        lock (gate)
        {
            if (!open)
            {
                // While closed, each new body replaces the held one, so only the latest survives.
                held = body;
                return;
            }
        }
        // Sending happens outside the lock so a slow send never blocks other callers.
        await send(body, cancellationToken).ConfigureAwait(false);
    }

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            object? next;
            lock (gate)
            {
                next = held; held = null;
                // The gate opens only once nothing is held, under the lock, so a body held while
                // the previous one was being sent is drained by the next pass.
                if (next is null) { open = true; break; }
            }
            await send(next, cancellationToken).ConfigureAwait(false);
        }
    }
}
