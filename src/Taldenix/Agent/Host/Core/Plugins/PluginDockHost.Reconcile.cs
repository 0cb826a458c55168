namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class PluginDockHost
{
    /// <summary>
    /// Brings the dock in line with the publication and the renderer: staged intents whose
    /// generation can now take callbacks are opened, panels whose generation is no longer the
    /// published one are unmounted and forgotten, mounts are released while no renderer is
    /// attached and mounted again once one is.
    /// </summary>
    private async Task ReconcileAsync()
    {
        StartupIntent[] ready;
        lock (gate)
        {
            if (disposed) return;
            ready = renderer is null ? [] : [.. staged.Where(IsActivatable)];
        }
        foreach (var intent in ready)
        {
            await intent.DisposeAsync().ConfigureAwait(false);
            try { await OpenAcceptedAsync(intent.Id, intent.Request).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.Warning("A staged panel of {PluginId} could not open {Cause}", intent.Generation.PluginId,
                    ExceptionLogText.Cause(exception));
            }
        }

        await EnterTransitionAsync().ConfigureAwait(false);
        try
        {
            Panel[] all;
            IPluginPanelRenderer? attached;
            lock (gate)
            {
                if (disposed) return;
                all = [.. panels.Values];
                attached = renderer;
            }
            foreach (var panel in all)
            {
                if (Resolve(panel.Request.Target)?.GenerationId != panel.Generation.GenerationId)
                {
                    panel.Invalidated = true;
                    await UnmountUnderTransitionAsync(panel).ConfigureAwait(false);
                    ForgetPanel(panel);
                }
                else if (attached is null && panel.Mount is not null)
                {
                    await UnmountUnderTransitionAsync(panel).ConfigureAwait(false);
                    panel.RemountOnRenderer = true;
                }
                else if (attached is not null && panel.RemountOnRenderer)
                {
                    panel.RemountOnRenderer = false;
                    await ActivateUnderTransitionAsync(panel, select: false).ConfigureAwait(false);
                }
            }
            Publish();
        }
        finally
        {
            ExitTransition();
        }
    }
}
