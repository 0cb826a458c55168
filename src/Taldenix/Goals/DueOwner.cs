namespace Taldenix.Goals;
// One owner's waiting work: the owner, the record version the wait was
// dated against, the instant work is due, and the pacing class. Section 5.
internal readonly record struct DueOwner(
    Guid Owner,
    long Generation,
    DateTimeOffset At,
    bool Tick,
    bool CheckIn);
// The record threaded through every store change the wait makes (section 8).
// Write false commits no write and returns Result unchanged; otherwise Next
// replaces the record on disk, a null Next deleting it. Committed runs under
// the store's lock once the commit is decided -- in memory only, which is
// why it cannot fail: persistence happens before it, and a decision made
// between those two steps is repaired by the next wait's notify. It is the
// change's own synchronisation point, the one the continuation wakes on.
internal readonly record struct GoalStoreChange<T>(
    bool Write,
    GoalRecord? Next,
    T Result,
    Action? Committed = null);
// A pacing decision and the start of the stretch it is counted from
// (section 11.2).
internal readonly record struct PacingResult(
    PacingDecision Decision,
    DateTimeOffset? StretchStart);
