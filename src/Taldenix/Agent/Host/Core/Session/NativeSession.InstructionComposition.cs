/*
 * Prepares per-run session state in three parts. Run options get a read-scoped context and the
 * built-in tools for the run's mode. System instructions are composed from instruction files and
 * then, if present, from base instructions filled with facts about the session's directories and
 * permissions. The execution context is reused, recommitted or recreated in the store to match a
 * model configuration, then published into guarded session fields; if a user prompt's turn id was
 * passed, the context is bound as that prompt's fork checkpoint.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Inference.Connect.LLM;
using LlmAgentCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;

namespace Taldenix.Agent.Host.Core.Session;
    public sealed partial class NativeSession : IAgentSession, IChangeNotifier, IAsyncDisposable, IAgentHost
    {
        /// <summary>
        /// Builds a copy of the options record: Context is replaced by the read-scoped overload's
        /// result and BuiltInTools by the tools listed for the run's permission mode.
        /// </summary>
        private async Task<AgentRunOptions> WithReadScopeAsync(AgentRunOptions options, CancellationToken cancellationToken)
        {
            return options with
            {
                Context = await WithReadScopeAsync(options.Context, cancellationToken).ConfigureAwait(false),
                BuiltInTools = await tools.ListToolsAsync(new ToolContextFacts(options.Mode), cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Composes in two layers: instruction files are applied first, and their result is the
        /// input to the base composer. Without a base composer the file-composed text, or the
        /// original instructions, is returned unchanged.
        /// </summary>
        private async Task<string?> ComposeInstructionsAsync(
            string? instructions,
            AgentToolContext context,
            ModelRoute route,
            PermissionMode mode,
            ConnectionAbilities can,
            CancellationToken cancellationToken)
        {
            instructions = InstructionFiles is null
                ? instructions
                : await InstructionFiles
                    .ComposeAsync(instructions, context.WorkingDirectory, context.Directories, cancellationToken)
                    .ConfigureAwait(false);
            if (BaseInstructions is null)
                return instructions;

            var primary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(context.WorkingDirectory));
            // Extra directories exclude the working directory after both sides are made absolute
            // and stripped of a trailing separator, case-insensitively on Windows; there
            // "C:\Repo\" and "c:\repo" count as the same and are dropped.
            var extra = context.Directories.Where(directory =>
                    !string.Equals(
                        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)),
                        primary,
                        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                .ToArray();
            // The working directory is reported read-only unless some writable root matches it, so
            // an empty root list also yields true.
            var facts = new SessionFacts(route.ModelId, context.WorkingDirectory, extra, mode)
            {
                ReadDirectories = [.. context.Roots.Where(static root => root.ReadOnly).Select(static root => root.Path)],
                WorkingDirectoryReadOnly = !context.Roots.Any(root =>
                    !root.ReadOnly &&
                    RootsEqual(root.Path, context.WorkingDirectory))
            };
            return await BaseInstructions
                .ComposeAsync(
                    facts,
                    BaseInstructionComposer.TakesVendorInstructions(can),
                    instructions,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task PrepareContextAsync(
            ExecutionContextConfiguration configuration,
            Guid? beforeTurnId,
            CancellationToken cancellationToken,
            LlmAgentCapabilities? agentCapabilities,
            Action? activate)
        {
            // Worker conversations and contexts the host does not own never record a turn boundary,
            // so beforeTurnId is dropped before any commit.
            if (Kind == ConversationKind.Worker || configuration.Ownership != LlmAgentOwnership.Host)
                beforeTurnId = null;
            var existing = executionContext;
            var revision = selectionRevision;
            // Rejects a configuration whose model is not the one currently admitted, whether by
            // the active run or by the idle preparation.
            using (guard.EnterScope())
            {
                var owned = currentRun?.Model ?? idleModelPreparation?.Model;
                if (owned != configuration.Model)
                    throw new InvalidOperationException(
                        "Execution context does not belong to the admitted model preparation.");
            }
            var previous = existing?.Configuration;
            // Compatibility requires the same connection, provider, ownership, LLM session id and
            // LLM thread id; other model differences still allow the existing context to be
            // reused.
            var compatible = existing is not null &&
                             previous!.Model.Route.ConnectionId == configuration.Model.Route.ConnectionId &&
                             previous.Model.Route.ProviderId == configuration.Model.Route.ProviderId &&
                             previous.Ownership == configuration.Ownership &&
                             previous.LlmSessionId == configuration.LlmSessionId &&
                             previous.LlmThreadId == configuration.LlmThreadId;
            // An incompatible context is replaced. A compatible one is recommitted only for a turn
            // boundary, a changed configuration, or a host-owned context whose checkpoint is
            // missing or whose decoded revision differs from the conversation's; provider-owned
            // commits carry no payload.
            if (!compatible)
            {
                // Moving from provider-owned to host-owned needs the old context's portable
                // context, so the transition fails without it.
                if (previous?.Ownership == LlmAgentOwnership.Provider &&
                    existing!.CurrentPortableContext is null &&
                    configuration.Ownership == LlmAgentOwnership.Host)
                    throw new NotSupportedException(
                        "The previous runtime did not expose portable context for this transition.");
                existing = await store.CreateExecutionContextAsync(Owner, configuration, cancellationToken).ConfigureAwait(false);
                // A new context is committed straight away with a settled snapshot of the
                // conversation.
                existing = await store.CommitContextAsync(new(existing.Id, existing.StoreVersion, configuration,
                        SessionPayloads.Settled(codec, conversation.Capture()), null, selectionRevision, beforeTurnId), cancellationToken)
                    .ConfigureAwait(false);
                // The selection revision advances only when the context is replaced; checked makes
                // an overflow throw rather than wrap.
                revision = checked(selectionRevision + 1);
            }
            else if (beforeTurnId is not null || previous != configuration ||
                     (configuration.Ownership == LlmAgentOwnership.Host &&
                      (existing!.Checkpoint is not { } checkpoint ||
                       codec.DecodeContext(checkpoint.Context).Revision != conversation.Capture().Revision)))
                existing = await store.CommitContextAsync(new(existing!.Id, existing.StoreVersion, configuration,
                    configuration.Ownership == LlmAgentOwnership.Host ? SessionPayloads.Settled(codec, conversation.Capture()) : null,
                    null, selectionRevision, beforeTurnId), cancellationToken).ConfigureAwait(false);
            // All new state is published in one guarded scope, and the activate callback also runs
            // inside it.
            using (guard.EnterScope())
            {
                executionContext = existing;
                selectionRevision = revision;
                if (currentRun is not null)
                    currentRun = currentRun with { ExecutionContextId = existing?.Id, AgentCapabilities = agentCapabilities };
                preparedModel = configuration.Model;
                // The model change is marked applied only if this preparation's revision is the
                // latest requested one, so a newer request stays pending.
                if ((currentRun is null ? idleModelPreparation?.Revision : currentRun.ModelRequestRevision) ==
                    modelRequestRevision)
                {
                    modelChangeState = ConfigurationChangeState.Applied;
                    modelChangeDiagnostic = null;
                }
                // The prepared binding is rebuilt only when a context exists, taking files and
                // capabilities from the run or the idle preparation.
                if (existing is not null)
                    preparedBinding = new(
                        configuration.Model,
                        existing.Id,
                        currentRun?.Files,
                        currentRun?.Capabilities ?? idleModelPreparation?.Capabilities,
                        agentCapabilities);
                activate?.Invoke();
            }
            // Raised after leaving the guard scope.
            Raise();
            // The commit cut before a user prompt checkpoints the context just before it: the
            // prompt's fork boundary, which forking and editing that prompt start from.
            bool prompt;
            using (guard.EnterScope()) prompt = shown.Any(message => message.Id == beforeTurnId && message.Role == "user");
            // The committed checkpoint's id, head node and context become the fork boundary
            // recorded for that user prompt.
            if (prompt && existing?.Checkpoint is { } before)
                await BindInputBoundaryAsync(before.Id, new InputForkCheckpoint(beforeTurnId!.Value, before.HeadNodeId, before.Context),
                    cancellationToken).ConfigureAwait(false);
        }
    }
