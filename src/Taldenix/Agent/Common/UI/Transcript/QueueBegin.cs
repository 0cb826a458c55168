namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>Whether a queued edit began and the message stayed reserved.</summary>
/// <param name="Status">whether the transition succeeded</param>
/// <param name="Handle">the host-issued revision proof when <see cref="Status"/> is Began</param>
public sealed record QueueBegin(QueueBeginStatus Status, object? Handle);
