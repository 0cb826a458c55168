using Microsoft.Extensions.Logging;
using Taldenix.Agent.Plugin;

namespace Taldenix.Goals;

/// <summary>The Goals plugin's lines in the event log.</summary>
internal static class GoalLog
{
    internal static void Failure(ILogger? logger, string message, Exception error) =>
        logger?.LogError(error, "{Message}", message);

    internal static void Refused(ILogger logger, Guid owner, ContinuationRequestOutcome outcome) =>
        logger.LogInformation("The continuation of {Owner} was not requested: {Outcome}.", owner, outcome);
}
