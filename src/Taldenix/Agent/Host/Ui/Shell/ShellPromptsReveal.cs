/*
 * Closes any open overlay sheet and shows the Prompts panel by queuing one action through the
 * supplied renderer delegate and waiting for it. Failures are logged and rethrown. A cancellation
 * that comes from the caller's own token is not logged.
 */
using Taldenix.Agent.Host.Core.Prompts;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// The shell's <see cref="IPromptsReveal"/>: dismisses the open sheet and shows the Prompts
/// panel in one action on the renderer thread.
/// </summary>
public sealed class ShellPromptsReveal : IPromptsReveal
{
    private readonly OverlayState overlays;
    private readonly PromptsPanelState prompts;
    private readonly Func<Action, Task> onRenderer;

    public ShellPromptsReveal(OverlayState overlays, PromptsPanelState prompts, Func<Action, Task> onRenderer)
    {
        this.overlays = overlays;
        this.prompts = prompts;
        this.onRenderer = onRenderer;
    }

    public async Task RevealAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // WaitAsync only stops the wait when the token is cancelled. The queued action can
            // still run afterwards.
            await onRenderer(() =>
            {
                if (overlays.Open != OverlaySheet.None)
                {
                    overlays.Show(OverlaySheet.None);
                }
                prompts.Show();
            }).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // This logs whichever sheet is open at the time of logging, which may already have
            // changed.
            Log.ForContext<ShellPromptsReveal>().Error(
                error,
                "The Prompts panel could not be shown over {Sheet}",
                overlays.Open);
            throw;
        }
    }
}
