namespace Taldenix.Agent.Host.Core;

/// <summary>A named step on the way through start-up, reported as a count out of a known total.</summary>
public sealed record ApplicationStartupStep(int Number, int Count, string Label, double Progress);

/// <summary>
/// The running application's readiness: whether start-up has prepared, reached a usable session, is closing, or failed.
/// </summary>
public sealed record ApplicationState(bool IsPrepared, bool IsReady, bool IsClosing, string? Failure)
{
    /// <summary>Gets the step the start-up reached, when it is reporting one.</summary>
    public ApplicationStartupStep? Step { get; init; }
}
