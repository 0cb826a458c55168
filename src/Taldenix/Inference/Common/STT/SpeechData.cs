/*
 * Guard helpers for speech data: each checks one input and either throws or returns it, so an init
 * accessor can validate and store in one expression. Collections are returned as new read-only or
 * frozen copies, so later changes to the caller's list or set are not seen.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;

namespace Taldenix.Inference.Common.STT;

internal static class SpeechData
{
    internal static T Required<T>(T value) where T : class => value ?? throw new ArgumentNullException(nameof(value));

    /// <summary>
    /// Null passes through unchanged; NaN or either infinity throws.
    /// </summary>
    internal static double? Finite(double? value) =>
        value is not null && !double.IsFinite(value.Value) ? throw new ArgumentOutOfRangeException(nameof(value)) : value;

    internal static TEnum? Defined<TEnum>(TEnum? value) where TEnum : struct, Enum =>
        value is not null && !Enum.IsDefined(value.Value) ? throw new ArgumentOutOfRangeException(nameof(value)) : value;

    internal static ReadOnlyCollection<T>? CopyOptional<T>(IReadOnlyList<T>? value)
    {
        if (value is null) return null;
        T[] items = value.ToArray();
        // Checking the copied array rather than the source means the stored items are exactly the
        // ones validated.
        if (items.Any(static item => item is null)) throw new ArgumentException("Speech collections cannot contain null items.", nameof(value));
        return Array.AsReadOnly(items);
    }

    internal static FrozenSet<T> Set<T>(IReadOnlySet<T> value) where T : struct, Enum
    {
        ArgumentNullException.ThrowIfNull(value);
        foreach (T item in value)
            if (!Enum.IsDefined(item)) throw new ArgumentOutOfRangeException(nameof(value));
        return value.ToFrozenSet();
    }
}
