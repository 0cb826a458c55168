using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Todo;

/// <summary>
/// Clearing a conversation drops its whole task list, open tasks too. They
/// go through the remove action, so the change is seen like any other
/// remove. An empty list adds nothing to the description.
/// </summary>
internal sealed class TodoClear : IConversationClearParticipant
{
    private readonly TodoCoordinator coordinator;

    public TodoClear(TodoCoordinator coordinator) =>
        this.coordinator = coordinator;

    public async ValueTask<string?> DescribeAsync(ConversationOwner owner, Guid projectId, CancellationToken cancellationToken)
    {
        // Nothing is described when the list is empty, so an empty list adds no line to the clear
        // confirmation.
        var current = await coordinator.ReadAsync(owner, projectId, cancellationToken).ConfigureAwait(false);
        return current.Tasks.Length is 0 ? null : "The todo list is cleared.";
    }

    public async ValueTask ClearAsync(ConversationOwner owner, Guid projectId, CancellationToken cancellationToken)
    {
        // The list is read through the coordinator, so the ids removed are those of the tasks
        // present at clear time.
        var before = await coordinator.ExecuteAsync(
            new TodoRequest("list", null, null, null, null, null),
            owner,
            projectId,
            null,
            cancellationToken).ConfigureAwait(false);
        // An empty list sends no remove, so no change is reported for it.
        if (before.Tasks.Length is not 0)
            await coordinator.ExecuteAsync(
                new TodoRequest("remove", null, null, before.Tasks.Select(task => task.Id).ToArray(), null, null),
                owner,
                projectId,
                null,
                cancellationToken).ConfigureAwait(false);
    }
}
