/*
 * Holds three buffering limits that must each be greater than zero. Positive checks each value
 * when the positional constructor runs, through the field initializers. It checks again when a
 * property is set by an object initializer, a with expression or deserialization, so no instance
 * can carry a zero or negative limit.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Media;

/// <summary>
/// Requests conservative buffering for endpoints that cannot pause a raw stream.
/// </summary>
public sealed record InferenceStreamLimits(
    int MaximumBufferedEvents,

    long MaximumBufferedPayloadBytes,

    long MaximumMessageBytes)
{
    /// <summary>
    /// For example, new InferenceStreamLimits(0, 1, 1) throws ArgumentOutOfRangeException naming
    /// MaximumBufferedEvents, because this initializer runs before the other two.
    /// </summary>
    private readonly int maximumBufferedEvents =
        Positive(
            MaximumBufferedEvents,
            nameof(MaximumBufferedEvents));

    private readonly long maximumBufferedPayloadBytes =
        Positive(
            MaximumBufferedPayloadBytes,
            nameof(MaximumBufferedPayloadBytes));

    private readonly long maximumMessageBytes =
        Positive(
            MaximumMessageBytes,
            nameof(MaximumMessageBytes));

    [JsonRequired]
    public int MaximumBufferedEvents
    {
        get => this.maximumBufferedEvents;
        init => this.maximumBufferedEvents =
            Positive(
                value,
                nameof(MaximumBufferedEvents));
    }

    [JsonRequired]
    public long MaximumBufferedPayloadBytes
    {
        get => this.maximumBufferedPayloadBytes;
        init => this.maximumBufferedPayloadBytes =
            Positive(
                value,
                nameof(MaximumBufferedPayloadBytes));
    }

    [JsonRequired]
    public long MaximumMessageBytes
    {
        get => this.maximumMessageBytes;
        init => this.maximumMessageBytes =
            Positive(
                value,
                nameof(MaximumMessageBytes));
    }

    /// <summary>
    /// The int and long overloads match the field types, so each value is checked without widening
    /// or narrowing.
    /// </summary>
    private static int Positive(
        int value,
        string name)
    {
        if (value
            <= 0)
        {
            throw new ArgumentOutOfRangeException(
                name);
        }

        return value;
    }

    private static long Positive(
        long value,
        string name)
    {
        if (value
            <= 0)
        {
            throw new ArgumentOutOfRangeException(
                name);
        }

        return value;
    }
}
