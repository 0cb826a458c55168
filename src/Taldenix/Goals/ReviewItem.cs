/*
 * Pairs a GoalRecord with a name and a finished flag.
 */
namespace Taldenix.Goals;

internal sealed record ReviewItem(GoalRecord Goal, string Name, bool Finished);
