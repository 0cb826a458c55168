using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Attached opt-in for mouse-driven text selection + copy. Selection itself is owned by
/// <see cref="TextSelectionScope"/>: this class keeps the mode/IsBlock attached API and the
/// per-window "current scope" routing that copying consults, handing the slot from one scope
/// to the next.
/// </summary>
public static class TextSelection
{
    /// <summary>How a block/region interacts with text selection. Defaults to Auto.</summary>
    public static readonly AttachedProperty<TextSelectionMode> ModeProperty =
        AvaloniaProperty.RegisterAttached<AvaloniaObject, TextSelectionMode>(
            "Mode", typeof(TextSelection), TextSelectionMode.Auto);

    /// <summary>
    /// True when the element is treated as a selectable block. Defaults to false.
    /// </summary>
    public static readonly AttachedProperty<bool> IsBlockProperty =
        AvaloniaProperty.RegisterAttached<AvaloniaObject, bool>(
            "IsBlock", typeof(TextSelection), false);

    public static TextSelectionMode GetMode(AvaloniaObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(ModeProperty);
    }

    public static void SetMode(AvaloniaObject element, TextSelectionMode value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ModeProperty, value);
    }

    public static bool GetIsBlock(AvaloniaObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(IsBlockProperty);
    }

    public static void SetIsBlock(AvaloniaObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsBlockProperty, value);
    }

    /// <summary>The scope currently holding the per-window selection, or null if none.</summary>
    public static TextSelectionScope? CurrentScope(TopLevel window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A scope still recorded but with nothing to copy is reported as null, so copying falls
        // through.
        return Current.TryGetValue(window, out var weak) &&
               weak.TryGetTarget(out var scope) &&
               scope.CanCopy
            ? scope
            : null;
    }

    internal static void Take(TopLevel window, TextSelectionScope scope)
    {
        if (Current.TryGetValue(window, out var weak) && weak.TryGetTarget(out var current))
        {
            // Re-claiming by the current owner must not clear its own selection.
            if (current == scope)
                return;
            // The slot is handed over before the old scope is cleared, so any call back into this
            // class from that clearing already sees the new owner.
            Current.AddOrUpdate(window, new WeakReference<TextSelectionScope>(scope));
            // Claiming the slot always evicts the previous scope: one selection per window.
            current.ClearSelection();
            return;
        }
        Current.AddOrUpdate(window, new WeakReference<TextSelectionScope>(scope));
    }

    internal static void Release(TopLevel window, TextSelectionScope scope)
    {
        // Only the recorded owner may release the slot; a stale scope releasing late leaves the
        // newer owner in place.
        if (Current.TryGetValue(window, out var weak) && weak.TryGetTarget(out var current) &&
            current == scope)
        {
            Current.Remove(window);
        }
    }

    internal static void ClearWindow(TopLevel window)
    {
        if (Current.TryGetValue(window, out var weak) && weak.TryGetTarget(out var scope))
        {
            // The entry is removed first so the scope's clearing does not find itself still
            // recorded.
            Current.Remove(window);
            scope.ClearSelection();
        }
    }

    /// <summary>
    /// Weak on both sides: a closed window drops its entry, and a detached scope can be collected
    /// while still recorded, which lookups treat as no entry.
    /// </summary>
    private static readonly ConditionalWeakTable<TopLevel, WeakReference<TextSelectionScope>>
        Current = new();
}
