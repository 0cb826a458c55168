/*
 * Declares enums for a goal's owner kind, its state, and who set it.
 */
using System.Text.Json;

namespace Taldenix.Goals;

public enum GoalOwnerKind
{
    Session,
    Worker
}

public enum GoalState
{
    Working,
    Paused,
    NeedsYou,
    Stalled,
    Review,
    Met
}

public enum GoalSetter
{
    Person,
    Parent
}
