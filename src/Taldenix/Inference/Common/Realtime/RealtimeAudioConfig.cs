/*
 * Holds the encoding, optional sample rate and optional transport for a realtime audio stream as a
 * serializable record. Encoding and transport go through RealtimeData.Defined whether they are set
 * by the constructor or by an init accessor, so object initializers, with-expressions and JSON
 * binding all take the same step. The sample rate is stored as given.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Realtime;

/// <summary>Serializable audio stream parameters. Authentication and gate tokens are separate.</summary>
public sealed record RealtimeAudioConfig
{
    private readonly int? _sampleRate;

    public RealtimeAudioConfig(
        RealtimeAudioEncoding Encoding,
        int? SampleRate = null,
        RealtimeAudioTransport? Transport = null)
    {
        this._sampleRate = SampleRate;
        this.Encoding = RealtimeData.Defined(Encoding);
        // A null transport stays null and is not passed to RealtimeData.Defined; only a present
        // value is.
        this.Transport = Transport is null ? null : RealtimeData.Defined(Transport.Value);
    }

    public int? SampleRate
    {
        get => _sampleRate;
        init => _sampleRate = value;
    }

    [JsonRequired]
    public RealtimeAudioEncoding Encoding
    {
        get => field;
        init => field = RealtimeData.Defined(value);
    }

    public RealtimeAudioTransport? Transport
    {
        get => field;
        init => field = value is null ? null : RealtimeData.Defined(value.Value);
    }

    /// <summary>
    /// Returns fixed text instead of the generated record output, so logging a config never prints
    /// its encoding, rate or transport.
    /// </summary>
    public override string ToString() => "RealtimeAudioConfig { <configuration> }";

    public void Deconstruct(
        out RealtimeAudioEncoding Encoding,
        out int? SampleRate,
        out RealtimeAudioTransport? Transport)
    {
        Encoding = this.Encoding;
        SampleRate = this.SampleRate;
        Transport = this.Transport;
    }
}
