/*
 * Defines immutable records that carry speech-to-text output: a whole-request result with optional
 * per-channel transcripts, and a family of streaming events (created, partial, done, error) under
 * one abstract base. Every explicit constructor and every init accessor sends its value through
 * the same SpeechData helper, so a value set by constructor, object initializer or with expression
 * gets the same handling. Each record overrides ToString with a fixed placeholder so transcript
 * contents stay out of the default string form. The records without a primary constructor declare
 * Deconstruct by hand, in constructor-parameter order.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.STT;

/// <summary>
/// One channel's transcript within a multichannel result; Index identifies the channel and comes
/// first in both the constructor and deconstruction.
/// </summary>
public sealed record SpeechChannelTranscript
{
    /// <summary>
    /// Text goes through SpeechData.Required and Words through SpeechData.CopyOptional, the same
    /// helpers the init accessors below use, so both construction paths agree.
    /// </summary>
    public SpeechChannelTranscript(
        int Index,
        string Text,
        string? Language = null,
        IReadOnlyList<SpeechWord>? Words = null) =>
        (this.Language, this.Index, this.Text, this.Words) = (
            Language,
            Index,
            SpeechData.Required(Text),
            SpeechData.CopyOptional(Words));

    public string? Language { get; init; }

    /// <summary>
    /// JsonRequired makes System.Text.Json deserialization fail when the index is absent, instead
    /// of silently producing channel 0.
    /// </summary>
    [JsonRequired]
    public int Index { get; init; }

    [JsonRequired]
    public string Text
    {
        // The getter returns the compiler-generated backing field; only the init accessor adds
        // handling before storing.
        get;
        init => field = SpeechData.Required(value);
    }

    public IReadOnlyList<SpeechWord>? Words
    {
        get;
        init => field = SpeechData.CopyOptional(value);
    }

    /// <summary>
    /// Replaces the generated record ToString, which would print every property, with a constant,
    /// so no text, language or words show up in its string form.
    /// </summary>
    public override string ToString() => "SpeechChannelTranscript { <data> }";

    /// <summary>
    /// Written by hand because the record has no primary constructor; the outputs follow
    /// constructor order (Index, Text, Language, Words), not property declaration order, so `var
    /// (i, t, l, w) = channel` yields the index first.
    /// </summary>
    public void Deconstruct(
        out int Index,
        out string Text,
        out string? Language,
        out IReadOnlyList<SpeechWord>? Words) =>
        (Index, Text, Language, Words) = (this.Index, this.Text, this.Language, this.Words);
}

/// <summary>
/// Transcript for a whole request; Provenance is required alongside Text, and Channels optionally
/// splits the result per channel.
/// </summary>
public sealed record SpeechTranscriptionResult
{
    /// <summary>
    /// Text and Provenance both go through SpeechData.Required, and both optional lists go through
    /// SpeechData.CopyOptional.
    /// </summary>
    public SpeechTranscriptionResult(
        string Text,
        InferenceProvenance Provenance,
        string? Language = null,
        TimeSpan? Duration = null,
        IReadOnlyList<SpeechWord>? Words = null,
        IReadOnlyList<SpeechChannelTranscript>? Channels = null) =>
        (
            this.Language, this.Duration, this.Text,
            this.Provenance, this.Words, this.Channels) = (
            Language, Duration, SpeechData.Required(Text), SpeechData.Required(Provenance),
            SpeechData.CopyOptional(Words), SpeechData.CopyOptional(Channels));

    public string? Language { get; init; }
    public TimeSpan? Duration { get; init; }

    [JsonRequired]
    public string Text
    {
        get;
        init => field = SpeechData.Required(value);
    }

    [JsonRequired]
    public InferenceProvenance Provenance
    {
        get;
        init => field = SpeechData.Required(value);
    }

    public IReadOnlyList<SpeechWord>? Words
    {
        get;
        init => field = SpeechData.CopyOptional(value);
    }

    public IReadOnlyList<SpeechChannelTranscript>? Channels
    {
        get;
        init => field = SpeechData.CopyOptional(value);
    }

    public override string ToString() => "SpeechTranscriptionResult { <data> }";

    public void Deconstruct(
        out string Text,
        out InferenceProvenance Provenance,
        out string? Language,
        out TimeSpan? Duration,
        out IReadOnlyList<SpeechWord>? Words,
        out IReadOnlyList<SpeechChannelTranscript>? Channels) =>
        (Text, Provenance, Language, Duration, Words, Channels) = (
            this.Text, this.Provenance, this.Language, this.Duration, this.Words, this.Channels);
}

/// <summary>
/// The private protected constructor lets only records derived in this assembly extend the base, so
/// code outside it cannot add event kinds.
/// </summary>
public abstract record SpeechTranscriptEvent { private protected SpeechTranscriptEvent() { } }

/// <summary>
/// Positional record, so its SessionId property, equality and Deconstruct are generated; SessionId
/// may be null.
/// </summary>
public sealed record SpeechTranscriptCreatedEvent(string? SessionId = null)
    : SpeechTranscriptEvent
{
    public override string ToString() => "SpeechTranscriptCreatedEvent { <data> }";
}

public sealed record SpeechTranscriptPartialEvent : SpeechTranscriptEvent
{
    /// <summary>
    /// Start, Duration, IsFinal, SpeechFinal and ChannelIndex are stored as given; only Text, Words
    /// and EndOfTurnConfidence pass through SpeechData helpers.
    /// </summary>
    public SpeechTranscriptPartialEvent(
        string Text,
        TimeSpan? Start = null,
        TimeSpan? Duration = null,
        bool? IsFinal = null,
        bool? SpeechFinal = null,
        int? ChannelIndex = null,
        IReadOnlyList<SpeechWord>? Words = null,
        double? EndOfTurnConfidence = null) =>
        (
            this.Start, this.Duration, this.IsFinal, this.SpeechFinal,
            this.ChannelIndex, this.Text, this.Words, this.EndOfTurnConfidence) = (
            Start, Duration, IsFinal, SpeechFinal,
            ChannelIndex, SpeechData.Required(Text), SpeechData.CopyOptional(Words),
            SpeechData.Finite(EndOfTurnConfidence));

    public TimeSpan? Start { get; init; }
    public TimeSpan? Duration { get; init; }
    public bool? IsFinal { get; init; }
    public bool? SpeechFinal { get; init; }
    public int? ChannelIndex { get; init; }

    [JsonRequired]
    public string Text
    {
        get;
        init => field = SpeechData.Required(value);
    }

    public IReadOnlyList<SpeechWord>? Words
    {
        get;
        init => field = SpeechData.CopyOptional(value);
    }

    /// <summary>
    /// The init accessor applies SpeechData.Finite as the constructor does, so a with expression
    /// changing the confidence gets the same handling.
    /// </summary>
    public double? EndOfTurnConfidence
    {
        get;
        init => field = SpeechData.Finite(value);
    }

    public override string ToString() => "SpeechTranscriptPartialEvent { <data> }";

    public void Deconstruct(
        out string Text,
        out TimeSpan? Start,
        out TimeSpan? Duration,
        out bool? IsFinal,
        out bool? SpeechFinal,
        out int? ChannelIndex,
        out IReadOnlyList<SpeechWord>? Words,
        out double? EndOfTurnConfidence) =>
        (Text, Start, Duration, IsFinal, SpeechFinal, ChannelIndex, Words, EndOfTurnConfidence) = (
            this.Text, this.Start, this.Duration, this.IsFinal, this.SpeechFinal,
            this.ChannelIndex, this.Words, this.EndOfTurnConfidence);
}

public sealed record SpeechTranscriptDoneEvent : SpeechTranscriptEvent
{
    public SpeechTranscriptDoneEvent(
        string Text,
        TimeSpan? Duration = null,
        int? ChannelIndex = null,
        IReadOnlyList<SpeechWord>? Words = null) =>
        (this.Duration, this.ChannelIndex, this.Text, this.Words) = (
            Duration, ChannelIndex, SpeechData.Required(Text), SpeechData.CopyOptional(Words));

    public TimeSpan? Duration { get; init; }
    public int? ChannelIndex { get; init; }

    [JsonRequired]
    public string Text
    {
        get;
        init => field = SpeechData.Required(value);
    }

    public IReadOnlyList<SpeechWord>? Words
    {
        get;
        init => field = SpeechData.CopyOptional(value);
    }

    public override string ToString() => "SpeechTranscriptDoneEvent { <data> }";

    public void Deconstruct(
        out string Text,
        out TimeSpan? Duration,
        out int? ChannelIndex,
        out IReadOnlyList<SpeechWord>? Words) =>
        (Text, Duration, ChannelIndex, Words) = (this.Text, this.Duration, this.ChannelIndex, this.Words);
}

/// <summary>
/// The failure passes through SpeechData.Required in both the constructor and the init accessor.
/// </summary>
public sealed record SpeechTranscriptErrorEvent : SpeechTranscriptEvent
{
    public SpeechTranscriptErrorEvent(InferenceResourceFailure Error) =>
        this.Error = SpeechData.Required(Error);

    [JsonRequired]
    public InferenceResourceFailure Error
    {
        get;
        init => field = SpeechData.Required(value);
    }

    public override string ToString() => "SpeechTranscriptErrorEvent { <data> }";

    public void Deconstruct(out InferenceResourceFailure Error) =>
        Error = this.Error;
}
