/*
 * Validation helpers: one rejects null or blank strings, the other snapshots a list into a
 * read-only collection and rejects null lists or entries.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

internal static class ClientToolData
{
    internal static string Text(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value;
    }

    internal static ReadOnlyCollection<T> Copy<T>(IReadOnlyList<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Snapshotting first means later changes to the caller's list neither reach the result nor
        // bypass the null-entry check.
        T[] copy = value.ToArray();
        if (copy.Any(item => item is null))
        {
            throw new ArgumentException(
                "Tool collections cannot contain null entries.",
                nameof(value));
        }

        return Array.AsReadOnly(copy);
    }
}
