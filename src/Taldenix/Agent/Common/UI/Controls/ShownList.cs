/*
 * Stores a copy of the items and compares lists item by item, so two lists built from equal
 * contents are equal even though their arrays differ. The default value holds no array and acts as
 * an empty list in every member. Hashing mixes the count with at most the first eight items, which
 * keeps hashing bounded while equal lists still hash alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Immutable list with meaningful value equality. Prevents Avalonia from replacing an
/// ItemsControl ItemsSource each time a presentation property is applied.
/// </summary>
public readonly struct ShownList<T> : IReadOnlyList<T>, IEquatable<ShownList<T>>
{
    /// <summary>
    /// Two 100-item lists that differ only at index 50 get the same hash; Equals still tells them
    /// apart.
    /// </summary>
    private const int HashedItems = 8;

    private readonly T[]? items;

    public ShownList(IEnumerable<T> items) => this.items = items.ToArray();

    public static ShownList<T> Empty => default;

    public int Count => items?.Length ?? 0;

    public T this[int index] => (items ?? Array.Empty<T>())[index];

    public static bool operator ==(ShownList<T> left, ShownList<T> right) => left.Equals(right);

    public static bool operator !=(ShownList<T> left, ShownList<T> right) => !left.Equals(right);

    public bool Equals(ShownList<T> other)
    {
        var left = items ?? Array.Empty<T>();
        var right = other.items ?? Array.Empty<T>();
        if (left.Length != right.Length) return false;
        // Items compare with T's default equality, which for reference types without an override
        // means identity.
        var comparer = EqualityComparer<T>.Default;
        for (var i = 0; i < left.Length; i++)
        {
            if (!comparer.Equals(left[i], right[i])) return false;
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is ShownList<T> other && Equals(other);

    public override int GetHashCode()
    {
        var values = items ?? Array.Empty<T>();
        var hash = new HashCode();
        hash.Add(values.Length);
        for (int i = 0; i < Math.Min(HashedItems, values.Length); i++)
        {
            hash.Add(values[i]);
        }

        return hash.ToHashCode();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
