/*
 * Immutable records for text taken from media, with its byte-located regions, plus visual frames
 * and raw pixel buffers.
 */
using Taldenix.Inference.Common.Media;
using Taldenix.Search.Contracts;
namespace Taldenix.Search.Platform;
public sealed record TextRegion(long StartByte,long ByteLength,MatchKind Match,SourceLocation Location);
public sealed record ExtractedText(MatchKind Match,string Text,IReadOnlyList<TextRegion> Regions);
/// <summary>
/// Timestamp and page are both optional, and either may be null.
/// </summary>
public sealed record VisualFrame(long? TimestampMilliseconds,int? Page,BinaryMediaSource Image);
public sealed record RgbPixels(int Width,int Height,byte[] Pixels);
