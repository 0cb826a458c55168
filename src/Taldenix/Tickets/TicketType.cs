/*
 * Kinds of ticket; queries match Task as any type outside the others.
 */
namespace Taldenix.Tickets;

public enum TicketType
{
    Epic,
    Story,
    Task,
    Bug,
}
