/*
 * Guard helpers called from the realtime records' init accessors and initializers; each returns
 * its input or a normalized copy, or throws.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using Taldenix.Inference.Common.LLM;
namespace Taldenix.Inference.Common.Realtime;
internal static class RealtimeData
{
    internal static T Required<T>(T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        return value;
    }
    /// <summary>
    /// Null throws ArgumentNullException, while empty or whitespace-only text throws
    /// ArgumentException.
    /// </summary>
    internal static string Identity(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value); return value;
    }
    /// <summary>
    /// A cast number with no named member fails IsDefined and throws ArgumentOutOfRangeException.
    /// </summary>
    internal static T Defined<T>(T value) where T : struct, Enum
        => Enum.IsDefined(value) ? value : throw new ArgumentOutOfRangeException(nameof(value));
    internal static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Snapshotting first means the null scan and the returned wrapper see one fixed array,
        // unaffected by later source changes.
        var copy = value.ToArray();
        if (copy.Any(item => item is null))
            throw new ArgumentException("Realtime collections cannot contain null entries.", nameof(value));
        return Array.AsReadOnly(copy);
    }
    internal static IReadOnlySet<T> Set<T>(IReadOnlySet<T> value) where T : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(value);
        // Each element goes through Defined, so one undefined value fails the whole call before
        // any set is built.
        return value.Select(Defined).ToFrozenSet();
    }
    /// <summary>
    /// Null becomes an empty map. The source comparer is replaced by ordinal matching. A null key or
    /// value throws, and so do keys that become equal under ordinal comparison.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Map(IReadOnlyDictionary<string, string>? value)
        => value is null ? ReadOnlyDictionary<string, string>.Empty
        : new ReadOnlyDictionary<string, string>(value.ToDictionary(pair => Required(pair.Key), pair => Required(pair.Value), StringComparer.Ordinal));
}
