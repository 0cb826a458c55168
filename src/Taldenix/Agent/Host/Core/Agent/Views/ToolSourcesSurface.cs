/*
 * Shows the Tool Sources page and swaps Content to a log view when the page opens a source's log.
 * The log view gets a callback that restores the same page instance, so the page is reused rather
 * than rebuilt.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Agent.Views;

/// <summary>Shows the Tool Sources page and switches to a source's log view and back.</summary>
public sealed class ToolSourcesSurface:AgentSurface
{
    private readonly ToolSourcesPage page;private readonly ToolSourceLogs logs;
    private readonly PluginPublicationState publication;
    public ToolSourcesSurface(PluginPublicationState publication,
        ToolSourceSwitches switches,ToolSourceLogs logs,ShellContext shell)
    {
        this.logs=logs;this.publication=publication;
        Styles.Add(new ToolsStyles());
        // OpenLog is passed as the page's callback for opening a source log.
        page=new ToolSourcesPage(publication,switches,logs,shell,OpenLog);
        Content=page;
    }
    /// <summary>
    /// The lambda sets Content back to the stored page.
    /// </summary>
    private void OpenLog(string pluginId,string sourceId,string sourceKey,string title)
        => Content=new ToolSourceLogView(logs,publication,pluginId,sourceId,sourceKey,title,()=>Content=page);
}
