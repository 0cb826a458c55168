/*
 * Reports a progress value with an optional total and message.
 */
namespace Taldenix.Agent.Sdk;

public sealed record ToolProgress(
    double Value,
    double? Total = default,
    string? Message = default);
