/*
 * Starts the Chromium engine when the plugin loads, exports it as the embedded browser factory
 * named browser.engine, and disposes it when the plugin stops.
 */
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugins.Chromium;

public sealed class ChromiumPlugin:AgentPlugin
{
    ChromiumEngine? engine;

    public override async ValueTask OnLoad(System.Threading.CancellationToken cancellationToken)
    {
        var engine=await ChromiumEngine.StartAsync(Context.DataStore,Context.Clipboard,cancellationToken).ConfigureAwait(false);
        this.engine=engine;
        Context.Services.Export<IEmbeddedBrowserFactory>("browser.engine",engine);
    }

    public override async ValueTask Stop(System.Threading.CancellationToken cancellationToken)
    {
        // The field is cleared afterwards, so a repeated Stop does nothing.
        if(engine!=null)await engine.DisposeAsync().ConfigureAwait(false);
        engine=null;
    }
}
