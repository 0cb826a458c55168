using System;

namespace Taldenix.Agent.Host.Ui.Components.Sidebar;

/// <summary>
/// The value a sidebar row carries for drag ordering: which kind of thing this
/// row is, its id, and — for a session — its project. Set onto a row through
/// <see cref="SidebarOrderSurface"/> only when that row takes part in ordering.
/// </summary>
public sealed record SidebarOrderItem(SidebarOrderKind Kind, Guid Id, Guid Owner);

/// <summary>What a dragged sidebar row stands for.</summary>
public enum SidebarOrderKind
{
    Project,
    Session,
}
