using Avalonia.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>Keeps a pane in step with a list of items that gains and loses them over its life.</summary>
/// <remarks>
/// Naming what each control stands for keeps its pixels, focus and selection for as long as it is
/// wanted, rather than rebuilding every control on every change: a control is created once per
/// name, updated only when its item has changed, and dropped when its name is gone.
/// <para/>
/// The controls are put in order through <see cref="KeyedChildren"/>, which only moves children
/// from where they are to where they belong.
/// </remarks>
public sealed partial class KeyedViews<TKey, TItem, TControl> where TControl : Control
{
    private readonly Func<TItem, TKey> key;
    private readonly Func<TItem, TControl> create;
    private readonly Action<TControl, TItem> update;
    private readonly IEqualityComparer<TItem> shown;
    private readonly Dictionary<TKey, Kept> kept = new();

    /// <param name="key">What names an item: one control is made per distinct name.</param>
    /// <param name="create">The control an item's name appears under for the first time.</param>
    /// <param name="update">Applied to a control whose item has changed; called for nothing else.</param>
    /// <param name="shown">
    /// Decides when an item has changed: items it deems equal are left untouched, where
    /// <see cref="EqualityComparer{T}.Default"/> is asked by default.
    /// </param>
    public KeyedViews(Func<TItem, TKey> key, Func<TItem, TControl> create, Action<TControl, TItem> update, IEqualityComparer<TItem>? shown = null)
    {
        this.key = key;
        this.create = create;
        this.update = update;
        this.shown = shown ?? EqualityComparer<TItem>.Default;
    }

    /// <summary>Reconciles <paramref name="list"/>, which holds no controls of anything else's, with <paramref name="items"/>.</summary>
    /// <returns>What one pass did, for a pane's own accounting.</returns>
    public KeyedChange Apply(IList list, IReadOnlyList<TItem> items)
    {
        var created = 0;
        var updated = 0;
        // Each key may appear only once in a pass; a duplicate throws before the list is touched,
        // though controls created earlier in the pass stay kept.
        var seen = new HashSet<TKey>();
        var desired = new List<TControl>(items.Count);
        foreach (var item in items)
        {
            var identity = key(item);
            if (!seen.Add(identity))
            {
                throw new ArgumentException($"Two items have the key {identity}.", nameof(items));
            }

            if (kept.TryGetValue(identity, out var existing))
            {
                // With the default comparer and reference-type items, a new instance with the same
                // content still counts as changed.
                if (!shown.Equals(existing.Item, item))
                {
                    update(existing.Control, item);
                    existing.Item = item;
                    updated++;
                }
            }
            else
            {
                existing = new Kept(create(item), item);
                kept[identity] = existing;
                created++;
            }

            desired.Add(existing.Control);
        }

        var removed = 0;
        foreach (var identity in kept.Keys.Where(identity => !seen.Contains(identity)).ToArray())
        {
            // Dropping an entry forgets the control; Reorder then removes it from the list because
            // it is not among the desired children.
            kept.Remove(identity);
            removed++;
        }

        // Reorder removes any child not in desired, which is why the list must hold no other
        // controls.
        var moved = KeyedChildren.Reorder(list, desired);
        return new KeyedChange(created, updated, removed, moved);
    }

    /// <summary>The control that stands for <paramref name="key"/>, or <see langword="null"/> when nothing does.</summary>
    public TControl? Find(TKey key)
    {
        return kept.TryGetValue(key, out var found) ? found.Control : null;
    }

    private sealed partial class Kept
    {
        public TControl Control { get; }
        public TItem Item { get; set; }
    }
}

/// <summary>What one <see cref="KeyedViews{TKey,TItem,TControl}.Apply"/> made, changed, took away or moved.</summary>
public readonly record struct KeyedChange(int Created, int Updated, int Removed, int Moved);
