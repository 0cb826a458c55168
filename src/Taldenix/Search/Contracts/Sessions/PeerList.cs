/*
 * Wraps a read-only list of peer rows; record equality compares the list reference, not its items.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record PeerList(IReadOnlyList<PeerRowDto> Peers);
