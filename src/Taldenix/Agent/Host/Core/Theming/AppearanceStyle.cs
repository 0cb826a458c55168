/*
 * Describes a resolved visual style as a resource-name map plus dark flag, brand, error and name,
 * with content-based equality.
 */
namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>
/// User theme plus the host conversation's typography overrides, as a
/// resource-name-to-value map.
/// </summary>
public sealed record AppearanceStyle(
    IReadOnlyDictionary<string, object> Resources,
    bool Dark,
    ThemeBrand Brand,
    string? Error = null,
    string? Name = null)
{
    /// <summary>Order-insensitive deep equality so an unchanged theme never notifies.</summary>
    public bool Equals(AppearanceStyle? other)
    {
        if (ReferenceEquals(this, other))
            return true;
        // Scalars and entry count are checked first; with equal counts, finding every key of this
        // map with a matching value in the other proves identical entries in any order.
        if (other is null || this.Dark != other.Dark || this.Brand != other.Brand
            || !string.Equals(this.Error, other.Error, StringComparison.Ordinal)
            || !string.Equals(this.Name, other.Name, StringComparison.Ordinal)
            || this.Resources.Count != other.Resources.Count)
            return false;

        foreach (var (key, value) in this.Resources)
            if (!other.Resources.TryGetValue(key, out var theirs) || !SameValue(value, theirs))
                return false;

        return true;
    }

    /// <summary>
    /// Hashes scalars and entry count only, so equal styles always hash equally.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(this.Dark, this.Brand, this.Error, this.Name, this.Resources.Count);

    private static bool SameValue(object mine, object theirs)
    {
        // Non-string sequences compare element by element, so two distinct arrays [1,2] are equal;
        // anything else uses Equals.
        if (mine is not System.Collections.IEnumerable e || e is string)
            return Equals(mine, theirs);
        return theirs is System.Collections.IEnumerable f && f is not string
            && e.Cast<object>().SequenceEqual(f.Cast<object>());
    }
}
