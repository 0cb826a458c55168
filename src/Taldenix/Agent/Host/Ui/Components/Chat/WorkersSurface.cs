/*
 * Wraps a workers panel in an agent panel: it adds the conversation styles, then builds the panel
 * from the services it was handed, giving it the plugin context as a delegate.
 */
using Avalonia.Styling;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// The workers' transcripts and composer shown in a panel, styled like the conversation views.
/// </summary>
public sealed class WorkersSurface : AgentPanel
{
    public WorkersSurface(ISessionCommands previews, ICoreSessions commands, ISessionsView sessions, ISessionEvents events, ConversationViews views, NotificationRouter notifications, IFilePicker picker, TimeProvider clock, WorkspaceFileIndexes indexes, TranscriptFileLinks fileLinks)
    {
        Styles.Add(new ConversationStyles());
        // The lambda reads PluginContext each time the panel calls it, so the panel sees the
        // current value rather than the one at construction.
        Content = new WorkersPanel(previews, commands, sessions, events, views, () => PluginContext, notifications, picker, clock, indexes, fileLinks);
    }
}
