using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>The prompts panel's visibility and selection. The panel opens
/// when a prompt first becomes waiting and closes when none remain.</summary>
public sealed class PromptsPanelState : IChangeNotifier {
    private readonly ChangeSignal changes = new("PromptsPanelState");

    /// <summary>Whether the panel is open.</summary>
    internal bool Shown { get; set; }

    /// <summary>Whether the panel holds the arrow-key selection.</summary>
    internal bool Active { get; set; }

    /// <summary>How many prompts await an answer, updated by the panel.</summary>
    internal int Waiting { get; private set; }

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Records the waiting count, opening the panel when prompts first
    /// start waiting and closing it when the last one is answered.</summary>
    internal void Observe(int waiting) {
        var previous = Waiting;
        Waiting = waiting;
        // Opens only on the 0 to non-zero transition, so a panel the user closed stays closed
        // while more prompts arrive.
        if (previous == 0 && waiting > 0) Show();
        else if (previous > 0 && waiting == 0) Hide();
    }

    /// <summary>Closes the panel when it is open; otherwise opens it when a
    /// prompt is waiting.</summary>
    internal void Toggle() {
        // With nothing waiting, a closed panel stays closed.
        if (Shown) Hide();
        else if (Waiting > 0) Show();
    }

    /// <summary>Opens the panel and hands it the selection.</summary>
    internal void Show() {
        // Also reclaims the selection when the panel is open but was deselected.
        if (Shown && Active) return;
        Shown = true;
        Active = true;
        changes.Send();
    }

    /// <summary>Closes the panel and releases the selection.</summary>
    internal void Hide() {
        if (!Shown && !Active) return;
        Shown = false;
        Active = false;
        changes.Send();
    }

    /// <summary>Releases the selection while leaving the panel open; a no-op
    /// unless the panel owns the selection.</summary>
    internal void Deselect() {
        if (!Active) return;
        Active = false;
        changes.Send();
    }
}
