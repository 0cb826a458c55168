/*
 * Immutable record of a stage and item, plus completed and total counts that may be null.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteMemoryEngineProgress(string Stage, string Item, long? Completed, long? Total);
