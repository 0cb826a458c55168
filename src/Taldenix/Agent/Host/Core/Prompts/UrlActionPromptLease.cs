/*
 * Keeps one link card in the pending-prompt queue under a fixed id and turns the user's replies
 * into actions a caller reads. The card lives until the generation or caller token is cancelled,
 * its timeout passes, CompleteAsync runs or the lease is disposed. Each of these cancels lifetime,
 * whose registered callback withdraws the card and completes the action channel. UpdateAsync and
 * CompleteAsync re-post the card through Set, keeping its id and creation time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Prompts;

internal sealed class UrlActionPromptLease : IUrlActionPromptLease
{
    private readonly PendingPrompts queue;
    private readonly string featureId;
    private readonly string featureName;
    /// <summary>
    /// The same id is used for every re-post, so SetOwned and WithdrawOwned address this one card.
    /// </summary>
    private readonly Guid id = Guid.NewGuid();
    private readonly DateTimeOffset created = DateTimeOffset.UtcNow;
    /// <summary>
    /// Capacity one with DropOldest means that if replies arrive faster than ReadActionAsync takes
    /// them, only the latest action waits to be read.
    /// </summary>
    private readonly Channel<UrlPromptAction> actions =
        Channel.CreateBounded<UrlPromptAction>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });

    private readonly CancellationTokenSource lifetime;
    private readonly CancellationTokenRegistration withdrawal;

    private UrlActionPrompt current;
    private int disposed;
    private int completed;

    internal UrlActionPromptLease(
        PendingPrompts queue, string featureId, string featureName, UrlActionPrompt prompt,
        CancellationToken generation, CancellationToken caller)
    {
        Validate(prompt);
        this.queue = queue;
        this.featureId = featureId;
        this.featureName = featureName;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(generation, caller);
        // A null timeout falls back to PendingPrompts.DefaultTimeout; Validate has already limited
        // a given timeout to at most thirty minutes.
        lifetime.CancelAfter(prompt.Timeout ?? PendingPrompts.DefaultTimeout);
        Set(prompt);
        // Registered after Set, so if a token is already cancelled the callback runs at once and
        // withdraws the card just posted, rather than running before the card exists.
        withdrawal = lifetime.Token.Register(() =>
        {
            this.queue.WithdrawOwned(id);
            actions.Writer.TryComplete();
        });
    }

    public async Task<UrlPromptAction> ReadActionAsync(CancellationToken cancellationToken = default)
    {
        using var linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        try
        {
            return await actions.Reader.ReadAsync(linked.Token).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // A completed channel means the lifetime ended, so readers see a cancellation tied to
            // it rather than a channel error.
            throw new OperationCanceledException(lifetime.Token);
        }
    }

    public Task UpdateAsync(UrlActionPrompt prompt, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lifetime.Token.ThrowIfCancellationRequested();
        Validate(prompt);
        Set(prompt);
        // The lifetime can end between the check above and Set. Its withdrawal may then have run
        // before Set put the card back, so the card is withdrawn again here.
        if (lifetime.IsCancellationRequested)
        {
            queue.WithdrawOwned(id);
        }
        return Task.CompletedTask;
    }

    public Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The flag is set before the lifetime check, so only the first call can throw for an ended
        // lifetime; later calls return quietly.
        if (Interlocked.Exchange(ref completed, 1) != 0)
        {
            return Task.CompletedTask;
        }
        lifetime.Token.ThrowIfCancellationRequested();
        // Posts the card once more in the OpenedElsewhere state before the cancel below withdraws
        // it.
        Set(current with { State = UrlPromptState.OpenedElsewhere });
        lifetime.Cancel();
        queue.WithdrawOwned(id);
        return Task.CompletedTask;
    }

    [MemberNotNull(nameof(current))]
    private void Set(UrlActionPrompt prompt)
    {
        current = prompt;
        queue.SetOwned(
            new QueuedPrompt(id, featureId, featureName, prompt, created),
            (reply, _) =>
            {
                // Replies to this card are cast to UrlActionReply, so any other reply type throws
                // here.
                actions.Writer.TryWrite(((UrlActionReply)reply).Action);
                return Task.CompletedTask;
            },
            _ =>
            {
                // Dismissing the card reads as Cancel and removes the card, but lifetime keeps
                // running, so ReadActionAsync can still return that Cancel.
                actions.Writer.TryWrite(UrlPromptAction.Cancel);
                queue.WithdrawOwned(id);
                return Task.CompletedTask;
            });
    }

    private static void Validate(UrlActionPrompt prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt.Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt.Message);
        // Example: an http or https address carrying user info, a query or a fragment is rejected.
        if (prompt.DisplayedUri is not
            { IsAbsoluteUri: true, Scheme: "http" or "https" }
            || prompt.DisplayedUri.UserInfo.Length != 0
            || prompt.DisplayedUri.Query.Length != 0
            || prompt.DisplayedUri.Fragment.Length != 0)
        {
            throw new ArgumentException(
                "Display a safe HTTP authorization address without credentials or query parameters.",
                nameof(prompt));
        }
        // Example: a timeout of 45 minutes, or of zero, fails here, while a null timeout passes.
        if (prompt.Actions.Count == 0 || prompt.Actions.Distinct().Count() != prompt.Actions.Count
            || prompt.Actions.Any(action => !Enum.IsDefined(action))
            || !Enum.IsDefined(prompt.State)
            || prompt.Timeout is { } timeout
            && (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(30)))
        {
            throw new ArgumentException(
                "The action prompt needs distinct actions and a finite deadline.", nameof(prompt));
        }
        // OpenedElsewhere may appear as the card's state, as CompleteAsync sets it, but never as a
        // choice offered to the user.
        if (prompt.Actions.Contains(UrlPromptAction.OpenedElsewhere))
        {
            throw new ArgumentException("A link card may not list OpenedElsewhere.", nameof(prompt));
        }
        if (prompt.LaunchUri is { } launch
            && (!launch.IsAbsoluteUri || launch.Scheme != Uri.UriSchemeHttps
                || launch.UserInfo.Length != 0))
        {
            throw new ArgumentException("LaunchUri must be an https address.", nameof(prompt));
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Cancelling runs the withdrawal callback before the registration and source are disposed.
        await lifetime.CancelAsync().ConfigureAwait(false);
        withdrawal.Dispose();
        lifetime.Dispose();
    }
}
