namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Where a dragged sidebar row lands against the row under the pointer: above it, below
/// it, or at the top of the project whose header it is dropped on.</summary>
public enum SidebarDropPlacement
{
    Before,
    After,
    Top,
}
