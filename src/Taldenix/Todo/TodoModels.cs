/*
 * Defines task-list data: items, a per-owner document carrying a turn counter, operation results,
 * and an exception that carries a machine-readable code.
 */
namespace Taldenix.Todo;

public sealed class TodoException(string code,string message):Exception(message){public string Code{get;}=code;}
public sealed record TodoItem(Guid Id,string Text,string Status,string BlockedReason,long? DoneTurn=null);
public sealed record TodoDocument(Guid OwnerId,TodoItem[] Tasks,long Turn=0);

public sealed record TodoResult(
    Guid OwnerId,
    bool Changed,
    Guid? TaskId,
    TodoItem[] Tasks,
    Guid[]? TaskIds=null,
    Guid[]? UnknownTaskIds=null);
