/*
 * Pairs a background worker snapshot with a Removed flag that defaults to false.
 */
namespace Taldenix.Agent.Sdk;

public sealed record BackgroundWorkerEvent(BackgroundWorkerSnapshot Snapshot, bool Removed = false);
