namespace Taldenix.Agent.Plugin;

/// <summary>
/// One aggregate inference usage row suitable for native table projection.
/// </summary>
public sealed record InferenceUsageRow(
    string Feature,
    string Connection,
    string? Model,
    long Calls,
    long UnknownCalls,
    long Input,
    long Output,
    long Total);
