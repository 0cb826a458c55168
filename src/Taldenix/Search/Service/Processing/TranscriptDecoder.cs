/*
 * Turns a stored transcript into one text with a region per segment, each tagged with that
 * segment's time span. It first checks that the transcript belongs to the given media hash.
 */
using System.Text;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing;

internal static class TranscriptDecoder
{
    internal const string InvalidTranscript = "The stored transcript does not match this media version or has invalid timestamps.";

    internal static ExtractedText Decode(MediaTranscript transcript, string mediaSha256, SourceLocation location)
    {
        if (string.IsNullOrEmpty(mediaSha256) || !string.Equals(transcript.MediaSha256, mediaSha256, StringComparison.OrdinalIgnoreCase) || transcript.Segments is null) throw new InvalidDataException(InvalidTranscript);
        var text = new StringBuilder();
        var regions = new List<TextRegion>();
        long bytes = 0, previousStart = -1;
        foreach (var segment in transcript.Segments)
        {
            // Starts must not go backwards and each end must not precede its start. Overlapping
            // segments are still accepted.
            if (segment is null || segment.Text is null || segment.StartMilliseconds < 0 ||
                segment.EndMilliseconds < segment.StartMilliseconds || segment.StartMilliseconds < previousStart)
                throw new InvalidDataException(InvalidTranscript);
            // A newline joins segments and belongs to no region: "hi" then "yo" gives "hi\nyo"
            // with regions at bytes 0 and 3, each 2 long.
            if (regions.Count != 0) { text.Append('\n'); bytes++; }
            var length = Encoding.UTF8.GetByteCount(segment.Text);
            regions.Add(new TextRegion(bytes, length, MatchKind.TranscribedWords, location with
            {
                StartMilliseconds = segment.StartMilliseconds, EndMilliseconds = segment.EndMilliseconds
            }));
            text.Append(segment.Text);
            bytes += length;
            previousStart = segment.StartMilliseconds;
        }
        return new ExtractedText(MatchKind.TranscribedWords, text.ToString(), regions);
    }
}
