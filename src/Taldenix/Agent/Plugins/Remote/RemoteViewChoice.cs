/*
 * Tracks which remote view is shown and whether a destination is chosen. Session is always
 * reachable; Configure and Diagnostics need a chosen destination. Changing the destination resets
 * the view to Session.
 */
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Plugins.Remote;

sealed class RemoteViewChoice
{
    public RemoteView Shown { get; private set; }
    public bool DestinationChosen { get; private set; }

    public void DestinationChanged(bool chosen)
    {
        Shown = RemoteView.Session;
        DestinationChosen = chosen;
    }

    public bool Select(RemoteView view)
    {
        // Returns false with no change for the current view, or for a non-Session view while no
        // destination is chosen; for example, Select(Configure) fails until
        // DestinationChanged(true).
        if (view == Shown || view != RemoteView.Session && !DestinationChosen) return false;
        Shown = view;
        return true;
    }

    public IReadOnlyList<PanelTab<RemoteView>> Tabs()
    {
        var tabs = new List<PanelTab<RemoteView>>();
        tabs.AddRange(new[] { RemoteView.Session, RemoteView.Configure, RemoteView.Diagnostics }
            .Select(view => new PanelTab<RemoteView>(view, view.ToString(), view == Shown) { Enabled = view == RemoteView.Session || DestinationChosen }));
        return tabs.AsReadOnly();
    }
}
