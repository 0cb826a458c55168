/*
 * Relationship kinds accepted by LinkAsync and UnlinkAsync between two tickets.
 */
namespace Taldenix.Tickets;

public enum TicketLinkType
{
    Blocks,
    Relates,
    Duplicates,
    Fixes,
}
