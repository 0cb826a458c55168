using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Microsoft.Extensions.Logging.Abstractions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

// Another version's bodies of MemorySessionStore members, replaced in MemorySessionStore.PromptOriginals.cs; kept out of the build.
public sealed partial class MemorySessionStore
{

        public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<StoredToolProjection>>> ReadToolProjectionsOfResultsAsync(
            IReadOnlyCollection<Guid> resultIds, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(resultIds);
            // Every id is checked before any service call, so one bad id fails the whole read.
            foreach (Guid id in resultIds) SessionRowCodec.ValidateId(id);
            // Ids are deduplicated before the call so the service is asked for each result only
            // once.
            ProjectionList rows = await CallAsync<IdsArguments, ProjectionList>(
                "sessions.ReadToolProjectionsOfResults", new IdsArguments([.. resultIds.Distinct()]),
                cancellationToken).ConfigureAwait(false);
            // Rows are grouped per tool result and each group ordered by Sequence, so callers get
            // projections in stored order whatever order the service returns. Result ids with no
            // rows get no key.
            return rows.Projections.Select(Row).GroupBy(row => row.ToolResultId)
                .ToDictionary(group => group.Key, group => (IReadOnlyList<StoredToolProjection>)Array.AsReadOnly(
                    group.OrderBy(row => row.Sequence)
                    .Select(SessionRowCodec.ReadToolProjection).ToArray()));
        }

        public async Task<StoredSessionLifecycle?> ReadLifecycleAsync(ConversationOwner owner,
            CancellationToken cancellationToken)
        {
            SessionRowCodec.ValidateOwner(owner);
            LifecycleDto? dto = await CallAsync<OwnerArguments, LifecycleDto?>(
                "sessions.ReadSessionLifecycle", new OwnerArguments(owner.Id), cancellationToken)
                .ConfigureAwait(false);
            // A null row means no lifecycle is stored for this owner, and null is passed through
            // rather than a default state.
            return dto is null ? null : new StoredSessionLifecycle(owner,
                (SessionStatus)dto.Status, dto.Revision) { ProjectStopOwnerId = dto.ProjectStopOwnerId };
        }

        public async Task<IReadOnlyList<StoredResponse>> ReadResponsesAsync(ConversationOwner owner,
            Guid? contextId, CancellationToken cancellationToken)
        {
            SessionRowCodec.ValidateOwner(owner);
            // The context id is optional; only a supplied one is validated, and null is forwarded
            // to read across contexts.
            if (contextId is { } id) SessionRowCodec.ValidateId(id);
            ResponseRows rows = await CallAsync<ResponsesArguments, ResponseRows>(
                "sessions.ReadModelResponses", new ResponsesArguments(owner.Id, contextId), cancellationToken)
                .ConfigureAwait(false);
            // Message rows are keyed by id; a repeated id makes ToDictionary throw, and a response
            // whose ChatMessageId has no matching message throws KeyNotFoundException below.
            IReadOnlyDictionary<Guid, ChatMessageRow> messages = rows.Messages.Select(Row)
                .ToDictionary(row => row.Id);
            return Array.AsReadOnly(rows.Responses.Select(Row).Select(row => new StoredResponse(
                SessionRowCodec.ReadResponse(row),
                row.ContextId,
                messages[row.ChatMessageId].Content,
                row.FinishReason)).ToArray());
        }
}
