/*
 * Gives one plugin access to the host's pending prompt queue, and checks the administration gate
 * before every public call. List, answer and dismiss run under a PluginOwnedOperation token tied
 * to the plugin's generation, and subscriptions go through PluginSubscription. SetOwned stamps a
 * card with the manifest id and registers answer and dismiss callbacks that run only if the
 * generation can still be entered. Each card id maps to one OwnedCard handle, registered with the
 * generation; disposing the handle withdraws the card.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginPromptQueue : IPromptQueue
{
    private readonly PendingPrompts prompts;
    private readonly PluginManifest manifest;
    private readonly PluginGenerationLifetime generation;
    private readonly PluginAdministrationGate administration;
    private readonly object gate = new();
    /// <summary>
    /// Holds at most one handle per card id, guarded by gate; a repeat SetOwned for the same id
    /// returns the handle already stored.
    /// </summary>
    private readonly Dictionary<Guid, OwnedCard> owned = [];

    public PluginPromptQueue(
        PendingPrompts prompts,
        PluginManifest manifest,
        PluginGenerationLifetime generation,
        PluginAdministrationGate administration)
    {
        this.prompts = prompts;
        this.manifest = manifest;
        this.generation = generation;
        this.administration = administration;
    }

    public async Task<ImmutableArray<QueuedPrompt>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        this.administration.Require();
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        return await this.prompts.ListAsync(operation.Token).ConfigureAwait(false);
    }

    public async ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<ImmutableArray<QueuedPrompt>, CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changed);
        this.administration.Require();
        return await PluginSubscription<ImmutableArray<QueuedPrompt>>.SubscribeAsync(
            this.generation,
            "Prompts.Changed",
            "PendingPrompts",
            async (wrapped, token) =>
                await this.prompts.SubscribeAsync(wrapped, token).ConfigureAwait(false),
            changed,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> AnswerAsync(
        Guid promptId,
        PromptReply reply,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reply);
        this.administration.Require();
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        // A KeyNotFoundException from the pending prompts means the prompt id is unknown, so it
        // becomes false; any other exception propagates.
        try
        {
            await this.prompts.AnswerAsync(promptId, reply, operation.Token).ConfigureAwait(false);
            return true;
        }
        catch (KeyNotFoundException)
        {
            return false;
        }
    }

    public async Task<bool> DismissAsync(
        Guid promptId,
        CancellationToken cancellationToken = default)
    {
        this.administration.Require();
        using var operation = new PluginOwnedOperation(this.generation, cancellationToken);
        return await this.prompts.DismissAsync(promptId, operation.Token).ConfigureAwait(false);
    }

    public IAsyncDisposable SetOwned(
        QueuedPrompt card,
        Func<PromptReply, CancellationToken, Task> answer,
        Func<CancellationToken, Task> dismiss)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(dismiss);
        this.administration.Require();
        lock (this.gate)
        {
            this.generation.ThrowIfFenced();
            // Overrides whatever FeatureId the caller supplied; the Id is unchanged, so the
            // dictionary key below still matches card.Id.
            var stamped = card with { FeatureId = this.manifest.Id };
            // Runs before the duplicate check, so a repeat call for the same id still passes the
            // new card and callbacks on while returning the earlier handle.
            this.prompts.SetOwned(
                stamped,
                (reply, token) => this.RunAsync(entered => answer(reply, entered), token),
                token => this.RunAsync(dismiss, token));
            if (this.owned.TryGetValue(card.Id, out var existing))
            {
                return existing;
            }

            var handle = new OwnedCard(this, card.Id);
            // The generation tracks the handle until Withdraw releases it.
            this.generation.OwnSubscription(handle);
            this.owned.Add(card.Id, handle);
            return handle;
        }
    }

    private async Task RunAsync(
        Func<CancellationToken, Task> callback,
        CancellationToken cancellationToken)
    {
        // If the generation refuses entry, the callback is skipped and the task completes without
        // error.
        if (!this.generation.TryEnter(
                PluginInvocationKind.Callback,
                out var invocation))
        {
            return;
        }

        using (invocation)
        {
            // Cancels when either the caller's token or the generation lifetime ends; the
            // invocation is disposed after the callback completes or throws.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                this.generation.Lifetime);
            await callback(linked.Token).ConfigureAwait(false);
        }
    }

    private void Withdraw(OwnedCard handle)
    {
        lock (this.gate)
        {
            // A handle whose id now maps to a different handle, or was already removed, does
            // nothing, so disposing twice is harmless.
            if (!this.owned.TryGetValue(handle.Id, out var current) ||
                !ReferenceEquals(current, handle))
            {
                return;
            }

            _ = this.owned.Remove(handle.Id);
        }

        // Runs outside the lock and only on the call that actually removed the entry, so
        // withdrawal and release happen once per handle.
        this.prompts.WithdrawOwned(handle.Id);
        this.generation.ReleaseSubscription(handle);
    }

    private sealed class OwnedCard : IAsyncDisposable
    {
        private PluginPromptQueue owner;

        public OwnedCard(PluginPromptQueue owner, Guid id)
        {
            this.owner = owner;
            this.Id = id;
        }

        internal Guid Id { get; }

        /// <summary>
        /// Withdrawal is synchronous, so an already completed ValueTask is returned.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            this.owner.Withdraw(this);
            return ValueTask.CompletedTask;
        }
    }
}
