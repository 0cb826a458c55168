/*
 * Immutable option records for batch and streaming speech transcription, plus a record for one
 * transcribed word. Each record re-declares its positional parameters as init properties, so some
 * values pass through a SpeechData helper both at construction and on later init assignment: enums
 * through Defined, key-term lists through CopyOptional, doubles through Finite, and word text
 * through Required. Every ToString returns a fixed placeholder, so logging a record shows no field
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.STT;

/// <summary>
/// Every parameter defaults to null, so callers can name only the options they want to set.
/// </summary>
public sealed record SpeechTranscriptionOptions(
    string? ModelId = null,
    string? Language = null,
    SpeechAudioEncoding? RawAudioFormat = null,
    int? SampleRate = null,
    bool? Diarization = null,
    bool? Multichannel = null,
    int? Channels = null,
    IReadOnlyList<string>? KeyTerms = null,
    bool? IncludeFillerWords = null,
    double? VadThreshold = null,
    bool? TextNormalization = null)
{
    public string? ModelId { get; init; } = ModelId;
    public string? Language { get; init; } = Language;
    public int? SampleRate { get; init; } = SampleRate;
    public bool? Diarization { get; init; } = Diarization;
    public bool? Multichannel { get; init; } = Multichannel;
    public int? Channels { get; init; } = Channels;
    public bool? IncludeFillerWords { get; init; } = IncludeFillerWords;
    public bool? TextNormalization { get; init; } = TextNormalization;
    /// <summary>
    /// The initializer handles the positional argument and the init accessor handles object
    /// initializers and with-expressions, so both paths go through SpeechData.Defined.
    /// </summary>
    public SpeechAudioEncoding? RawAudioFormat { get; init => field = SpeechData.Defined(value); } = SpeechData.Defined(RawAudioFormat);
    public IReadOnlyList<string>? KeyTerms { get; init => field = SpeechData.CopyOptional(value); } = SpeechData.CopyOptional(KeyTerms);
    public double? VadThreshold { get; init => field = SpeechData.Finite(value); } = SpeechData.Finite(VadThreshold);

    /// <summary>
    /// Replaces the record-generated ToString, which would otherwise print every property,
    /// including key terms.
    /// </summary>
    public override string ToString() => "SpeechTranscriptionOptions { <data> }";
}

public sealed record SpeechStreamOptions(
    string? ModelId = null,
    string? Language = null,
    SpeechAudioEncoding? Encoding = null,
    int? SampleRate = null,
    bool? Diarization = null,
    bool? Multichannel = null,
    int? Channels = null,
    IReadOnlyList<string>? KeyTerms = null,
    bool? IncludeFillerWords = null,
    double? VadThreshold = null,
    bool? TextNormalization = null,
    bool? InterimResults = null,
    TimeSpan? Endpointing = null,
    double? SmartTurnThreshold = null,
    TimeSpan? SmartTurnTimeout = null)
{
    public string? ModelId { get; init; } = ModelId;
    public string? Language { get; init; } = Language;
    public int? SampleRate { get; init; } = SampleRate;
    public bool? Diarization { get; init; } = Diarization;
    public bool? Multichannel { get; init; } = Multichannel;
    public int? Channels { get; init; } = Channels;
    public bool? IncludeFillerWords { get; init; } = IncludeFillerWords;
    public bool? TextNormalization { get; init; } = TextNormalization;
    public bool? InterimResults { get; init; } = InterimResults;
    public TimeSpan? Endpointing { get; init; } = Endpointing;
    public TimeSpan? SmartTurnTimeout { get; init; } = SmartTurnTimeout;
    /// <summary>
    /// This record calls the encoding Encoding rather than RawAudioFormat but sends it through the
    /// same Defined helper.
    /// </summary>
    public SpeechAudioEncoding? Encoding { get; init => field = SpeechData.Defined(value); } = SpeechData.Defined(Encoding);
    public IReadOnlyList<string>? KeyTerms { get; init => field = SpeechData.CopyOptional(value); } = SpeechData.CopyOptional(KeyTerms);
    public double? VadThreshold { get; init => field = SpeechData.Finite(value); } = SpeechData.Finite(VadThreshold);
    /// <summary>
    /// SmartTurnThreshold uses the same Finite helper as VadThreshold, while the TimeSpan options
    /// above are stored as given.
    /// </summary>
    public double? SmartTurnThreshold { get; init => field = SpeechData.Finite(value); } = SpeechData.Finite(SmartTurnThreshold);

    public override string ToString() => "SpeechStreamOptions { <data> }";
}

public sealed record SpeechWord(
    string Text,
    TimeSpan Start,
    TimeSpan End,
    double? Confidence = null,
    int? Speaker = null)
{
    public int? Speaker { get; init; } = Speaker;

    /// <summary>
    /// JsonRequired makes System.Text.Json deserialization throw when the property is absent, and
    /// SpeechData.Required is also applied to values set in code.
    /// </summary>
    [JsonRequired]
    public string Text { get; init => field = SpeechData.Required(value); } = SpeechData.Required(Text);

    [JsonRequired]
    public TimeSpan Start { get; init; } = Start;

    /// <summary>
    /// No ordering between Start and End is checked in this record.
    /// </summary>
    [JsonRequired]
    public TimeSpan End { get; init; } = End;

    public double? Confidence { get; init => field = SpeechData.Finite(value); } = SpeechData.Finite(Confidence);

    public override string ToString() => "SpeechWord { <data> }";
}
