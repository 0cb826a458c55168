/*
 * Provides the Providers settings surface. Its whole content is a ProvidersPage built from the
 * nine services it receives; the constructor only forwards them.
 */
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>
/// Settings -> Providers: the configured connections and their model lists.
/// </summary>
public sealed class ProvidersSurface : AgentSurface
{
    public ProvidersSurface(ConnectionService service,
        ConnectionSummaries summaries,
        ITensorEngines engines,
        CoreSettings settings,
        ShellContext shell,
        ModelCatalog catalog,
        IConnectionDetailsProvider details,
        IInferenceView inference,
        ICoreInference accounts)
    {
        // Every dependency is passed straight through to the page, in the same order.
        Content = new ProvidersPage(service, summaries, engines, settings, shell, catalog, details, inference, accounts);
    }
}
