namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>What leads a session's line in the tree: a twist to open or close its workers, a
/// spacer that keeps it in line with sessions that have one, or nothing.</summary>
public enum SessionLead
{
    None,
    Spacer,
    Expanded,
    Collapsed,
}
