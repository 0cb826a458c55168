using System;
using System.Collections;
using System.Collections.Generic;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Aligns a pane's child list with what is on screen now, leaving every child that stays where it is.
/// </summary>
/// <remarks>
/// Replacing the whole list would mark every child unmeasured; moving only the children that are out
/// of place keeps the rest as they are.
/// </remarks>
public static class KeyedChildren
{
    /// <summary>Makes <paramref name="list"/> hold exactly <paramref name="desired"/>, in order.</summary>
    public static void Apply<T>(IList list, IReadOnlyList<T> desired) where T : class
    {
        Reorder(list, desired);
    }

    /// <remarks>Reports how many children had to be given a new position.</remarks>
    internal static int Reorder<T>(IList list, IReadOnlyList<T> desired) where T : class
    {
        // Children are compared by reference, so an equal but distinct object counts as a
        // different child.
        var wanted = new HashSet<T>(desired, ReferenceEqualityComparer.Instance);
        // The walk runs backwards so that removing a child does not shift indexes that are still
        // to be visited.
        for (var index = list.Count - 1; index >= 0; index--)
        {
            if (list[index] is not T child || !wanted.Contains(child))
            {
                list.RemoveAt(index);
            }
        }

        var moved = 0;
        for (var target = 0; target < desired.Count; target++)
        {
            var child = desired[target];
            // A child already in its place is skipped and does not count as moved.
            if (target < list.Count && list[target] == child)
            {
                continue;
            }

            var at = list.IndexOf(child);
            if (at >= 0)
            {
                // Only children that were already in the list count as moved; new ones are
                // inserted without being counted.
                list.RemoveAt(at);
                moved++;
            }

            list.Insert(target, child);
        }

        return moved;
    }
}
