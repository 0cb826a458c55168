/*
 * Names the four outcomes a goal pacing decision can take.
 */
namespace Taldenix.Goals;

internal enum PacingDecision
{
    Nothing,
    Wait,
    GoalTurn,
    CheckIn
}
