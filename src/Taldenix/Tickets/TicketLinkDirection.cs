/*
 * Gives the direction of a ticket link: outward or inward.
 */
namespace Taldenix.Tickets;

public enum TicketLinkDirection
{
    Outward,
    Inward,
}
