/*
 * Pairs an owner Guid and a transcript page with a tool feature string.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record TranscriptArguments(
    Guid OwnerId,
    TranscriptPageDto Page,
    string ToolFeature);
