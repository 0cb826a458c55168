/*
 * Lists the kinds of change a checklist edit can request.
 */
namespace Taldenix.Tickets;

public enum ChecklistOperation
{
    Add,
    Check,
    Uncheck,
    Remove,
    Replace,
}
