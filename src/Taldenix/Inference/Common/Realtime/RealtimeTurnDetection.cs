/*
 * Defines the turn-detection modes for a realtime session, serialized under "type" as "manual" or
 * "server-vad". The manual mode carries no settings. Server VAD carries four optional tuning
 * values, each null unless given. Both modes skip unknown JSON properties.
 */
using System;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(RealtimeManualTurnDetection), "manual")]
[JsonDerivedType(typeof(RealtimeServerVad), "server-vad")]
public abstract record RealtimeTurnDetection
{
    /// <summary>
    /// The private protected constructor limits modes to types in this assembly, which matches the
    /// closed discriminator list above.
    /// </summary>
    private protected RealtimeTurnDetection()
    {
    }
}

/// <summary>
/// Because unknown members are skipped, a manual payload with extra fields still deserializes.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
public sealed record RealtimeManualTurnDetection : RealtimeTurnDetection;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
public sealed record RealtimeServerVad : RealtimeTurnDetection
{
    private readonly double? threshold;
    private readonly TimeSpan? silenceDuration;
    private readonly TimeSpan? prefixPadding;
    private readonly TimeSpan? idleTimeout;

    /// <summary>
    /// Every argument defaults to null, so new RealtimeServerVad() is valid and leaves all four
    /// values unset.
    /// </summary>
    public RealtimeServerVad(
        double? Threshold = null,
        TimeSpan? SilenceDuration = null,
        TimeSpan? PrefixPadding = null,
        TimeSpan? IdleTimeout = null)
    {
        threshold = Threshold;
        silenceDuration = SilenceDuration;
        prefixPadding = PrefixPadding;
        idleTimeout = IdleTimeout;
    }

    public double? Threshold
    {
        get => threshold;
        init => threshold = value;
    }

    public TimeSpan? SilenceDuration
    {
        get => silenceDuration;
        init => silenceDuration = value;
    }

    public TimeSpan? PrefixPadding
    {
        get => prefixPadding;
        init => prefixPadding = value;
    }

    public TimeSpan? IdleTimeout
    {
        get => idleTimeout;
        init => idleTimeout = value;
    }

    /// <summary>
    /// Allows var (threshold, silence, padding, idle) = vad; in constructor order.
    /// </summary>
    public void Deconstruct(
        out double? Threshold,
        out TimeSpan? SilenceDuration,
        out TimeSpan? PrefixPadding,
        out TimeSpan? IdleTimeout)
    {
        Threshold = this.Threshold;
        SilenceDuration = this.SilenceDuration;
        PrefixPadding = this.PrefixPadding;
        IdleTimeout = this.IdleTimeout;
    }
}
