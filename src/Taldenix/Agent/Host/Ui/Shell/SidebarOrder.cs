using System;
using System.Collections.Generic;
using System.Linq;
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Ui.Shell
{
  /// <summary>
  /// Turns a row dropped on an anchor row into the position it takes.
  /// Projects are reordered on the top-level
  /// list and sessions within their own project; a drop that would not move
  /// anything yields no arrangement. Pure: it reads the navigation and decides.
  /// </summary>
  public static class SidebarOrder
  {
    /// <summary>
    /// The arrangement project <paramref name="projectId"/> takes when dropped
    /// <paramref name="placement"/> of project <paramref name="anchorId"/>, or
    /// null when that leaves it where it is.
    /// </summary>
    public static SidebarReorder? Project(SessionsNavigation navigation, Guid projectId, Guid anchorId, SidebarDropPlacement placement)
    {
      ArgumentNullException.ThrowIfNull(navigation);
      // A drop on a project's top or on the project itself does not move it.
      if (placement is SidebarDropPlacement.Top || anchorId == projectId) return null;
      // Ids in the sidebar's current top-level order; Place rearranges this list, so it must be a
      // fresh copy and not the navigation's own.
      var order = navigation.Projects.Select(roster => roster.Project.Id).ToList();
      // Null here covers an id or anchor missing from the list as well as a drop that lands where
      // the project already is.
      int? position = Place(order, projectId, anchorId, placement);
      return position is { } onto ? new SidebarReorder(Session: false, projectId, onto) : null;
    }

    /// <summary>
    /// The arrangement session <paramref name="sessionId"/> takes when dropped
    /// <paramref name="placement"/> of session <paramref name="anchorId"/> within
    /// its project, or null when that leaves it where it is. A project's ruled
    /// top (<paramref name="anchorId"/> is its own <see cref="SessionRowView.ProjectId"/>,
    /// passed as <see cref="SidebarDropPlacement.Top"/>) is the place for the row
    /// to become the project's first session.
    /// </summary>
    public static SidebarReorder? Session(SessionsNavigation navigation, Guid sessionId, Guid anchorId, SidebarDropPlacement placement)
    {
      ArgumentNullException.ThrowIfNull(navigation);
      var session = navigation.Row(sessionId);
      // A session whose row or project roster cannot be found yields no arrangement rather than an
      // error.
      var owner = session is null ? null : navigation.Roster(session.ProjectId);
      if (owner is null) return null;
      var order = owner.Sessions.Select(row => row.Id).ToList();
      // Top counts only when the anchor is the session's own project; a Top drop on another
      // project's header, or by a session already first, moves nothing.
      if (placement is SidebarDropPlacement.Top)
        return anchorId == session!.ProjectId && order.IndexOf(sessionId) is not 0
          ? new SidebarReorder(Session: true, sessionId, 0) : null;
      // Dropping a row on itself before or after is a no-op.
      if (anchorId == sessionId) return null;
      int? position = Place(order, sessionId, anchorId, placement);
      return position is { } onto ? new SidebarReorder(Session: true, sessionId, onto) : null;
    }

    /// <summary>
    /// Where <paramref name="id"/> lands after <paramref name="order"/> is
    /// rearranged with it dropped <paramref name="placement"/> of
    /// <paramref name="anchorId"/>, or null when that leaves it where it is.
    /// </summary>
    static int? Place(List<Guid> order, Guid id, Guid anchorId, SidebarDropPlacement placement)
    {
      int from = order.IndexOf(id);
      if (from < 0 || !order.Contains(anchorId)) return null;
      // The index is taken after removal, so an anchor below the moved row shifts up by one: ids
      // [A,B,C], B dropped after C gives 2, and A dropped after C also gives 2.
      order.RemoveAt(from);
      int onto = order.IndexOf(anchorId) + (placement is SidebarDropPlacement.After ? 1 : 0);
      // Comparing against the pre-removal index means a drop just before the row's lower
      // neighbour, or just after its upper one, returns null.
      return onto == from ? null : onto;
    }
  }
}
