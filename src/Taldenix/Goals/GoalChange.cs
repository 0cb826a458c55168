namespace Taldenix.Goals;

/// <summary>The newest recorded change of a goal's requirements: when, and the change note given with it.</summary>
public sealed record GoalChange(DateTimeOffset At, string Text);
