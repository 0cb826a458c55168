/*
 * Holds one transcription result: full text, its segments, an optional detected language and
 * provenance.
 */
namespace Taldenix.Inference.Tensor.STT;

using System.Collections.Generic;
using Taldenix.Inference.Common;

/// <summary>
/// DetectedLanguage may be null, so callers must handle results without one.
/// </summary>
public sealed record SpeechTranscriptionResult(
    string Text,
    IReadOnlyList<SpeechSegment> Segments,
    string? DetectedLanguage,
    InferenceProvenance Provenance);
