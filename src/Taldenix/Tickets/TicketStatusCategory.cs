/*
 * Sorts ticket statuses into three stages: to do, in progress, done.
 */
namespace Taldenix.Tickets;

public enum TicketStatusCategory
{
    ToDo,
    InProgress,
    Done,
}
