/*
 * Reads recovery and prompt state from the agent database, each method opening its own short-lived
 * DbContext from the context factory. GetUnresolvedContextReplacementsAsync collects pending
 * context replacements for sessions where neither the session nor its project is archived.
 * ListWaitingPromptsAsync resolves the owner's input queue and loads waiting prompt candidates and
 * their input attachment previews in one transaction, then commits and builds the prompt list from
 * the loaded data.
 */
using System;
using System.Collections.Generic;
using Taldenix.Agent.Sdk;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<IReadOnlyList<UnresolvedContextReplacement>> GetUnresolvedContextReplacementsAsync(
        CancellationToken cancellationToken = default)
    {
        await using AgentDbContext contexts = await this.contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // This query is not run on its own but is composed into the replacement query below as a
        // subquery. The inner join also drops sessions whose project row is missing.
        IQueryable<Guid> visibleSessions = contexts.Sessions
            .Join(
                contexts.Projects,
                session => session.ProjectId,
                project => project.Id,
                (session, project) => new
                {
                    session,
                    project
                })
            .Where(item => !item.session.Archived && !item.project.Archived)
            .Select(item => item.session.Id);

        // The query is read-only, so tracking is skipped. Replacements whose execution context is
        // missing fall out of the join, and results come grouped by owner in context sequence
        // order.
        List<UnresolvedContextReplacement> replacements = await contexts.ContextReplacements
            .AsNoTracking()
            .Join(
                contexts.ExecutionContexts,
                replacement => replacement.ExecutionContextId,
                context => context.Id,
                (replacement, context) => new
                {
                    replacement,
                    context
                })
            .Where(item => item.replacement.State == ContextReplacementState.Pending
                && visibleSessions.Contains(item.context.OwnerId))
            .OrderBy(item => item.context.OwnerId)
            .ThenBy(item => item.context.Sequence)
            .Select(item => new UnresolvedContextReplacement(
                new ConversationOwner(item.context.OwnerId),
                item.replacement.Id,
                item.context.Id,
                item.replacement.OriginalCheckpointId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return replacements.AsReadOnly();
    }

    public async Task<IReadOnlyList<WaitingPrompt>> ListWaitingPromptsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        await using AgentDbContext contexts = await this.contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // The owner lookup, candidate read and preview load share this transaction so they see one
        // consistent state. If any step throws, disposal without a commit rolls it back.
        await using IDbContextTransaction transaction = await BeginInputHeadSnapshotTransactionAsync(
                contexts,
                cancellationToken)
            .ConfigureAwait(false);
        IInputQueueOwner inputQueueOwner = await inputQueueStore.GetRequiredOwnerAsync(
                owner,
                cancellationToken)
            .ConfigureAwait(false);
        (Guid InteractionId, string ArgumentsJson, bool UserMessage)[] serializedPrompts =
            await GetWaitingPromptCandidatesAsync(contexts, owner, cancellationToken)
                .ConfigureAwait(false);
        // Distinct passes each interaction once even when several prompts share it, and the lookup
        // yields an empty sequence for interactions with no previews.
        ILookup<Guid, AttachmentPreviewDescriptor> descriptorsByInteraction =
            await LoadInteractionPreviewsAsync(
                    contexts,
                    serializedPrompts.Select(prompt => prompt.InteractionId)
                        .Distinct()
                        .ToArray(),
                    AttachmentDirection.Input,
                    cancellationToken)
                .ConfigureAwait(false);
        // The commit comes before building because BuildWaitingPrompts is given only the loaded
        // arrays and lookup, not the context.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return BuildWaitingPrompts(
                serializedPrompts,
                descriptorsByInteraction,
                inputQueueOwner)
            .ToArray()
            .AsReadOnly();
    }
}
