/*
 * Record carrying an expected revision and optional lists of entries to add and remove.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteMemoryLanguagesSave(long ExpectedRevision, IReadOnlyList<string>? Add, IReadOnlyList<string>? Remove);
