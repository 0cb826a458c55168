/*
 * Immutable record wrapping a read-only list of installed entries as strings.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteMemoryLanguages(IReadOnlyList<string> Installed);
