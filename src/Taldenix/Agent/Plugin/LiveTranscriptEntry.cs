/*
 * Immutable record for one live transcript entry. Only Role and Text must be given; every other
 * member defaults to null, or false for CanAskAgain.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public sealed record LiveTranscriptEntry(
    string Role,
    string Text,
    Guid? Id = null,
    int? Sequence = null,
    Guid? ResponseId = null,
    bool CanAskAgain = false,
    LiveTranscriptCall? Call = null,
    IReadOnlyList<LiveTranscriptOutput>? Outputs = null,
    IReadOnlyList<PreviewMetadata>? Previews = null,
    string? ActivityTitle = null,
    string? ActivityText = null);
