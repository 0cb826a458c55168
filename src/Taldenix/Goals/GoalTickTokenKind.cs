/*
 * Lists the four kinds of goal tick token.
 */
using System.Text.Json;

namespace Taldenix.Goals;

internal enum GoalTickTokenKind
{
    NotATick,
    Now,
    Tick,
    Refused
}
